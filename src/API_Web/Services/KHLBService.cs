/*
 * Service for KHLB with no members; all its behaviour is inherited from ServiceBase<KHLB>.
 */
using System.Web;

using Newtonsoft.Json.Linq;
using Grady.Utils;
using Grady.Core;
using Grady.Data;
using API.Web.Models;


namespace API.Web.Models
{
    public class KHLBService : Grady.Core.ServiceBase<KHLB>
    {
    }
}
