/*
 * Service over ModelBase with no members; everything comes from ServiceBase<ModelBase>.
 */
using System.Web;
using Grady.Utils;
using Grady.Core;
using Grady.Data;
using Newtonsoft.Json.Linq;


namespace API.Web.Models
{
    public class LSXHFXService : ServiceBase<ModelBase>
    { 

    }
}
