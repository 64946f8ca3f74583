using Bralalia.Core;

namespace API.Web.Models
{
    public class RoleFuncs : ModelBase
    {
        public RoleFuncs() { }
    }
}
