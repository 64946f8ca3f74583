using Bralalia.Core;
using System.Web;

namespace API.Web.Models
{
    public class FTSND : Bralalia.Core.ModelBase
    {
        public FTSND()
        {
        
        }
    }
}
