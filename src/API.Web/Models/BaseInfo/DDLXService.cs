/*
 * Specialises the generic service base for DDLX records, adding no behaviour beyond its
 * constructor.
 */
using Grady.Core;

namespace API.Web.Models
{
    public class DDLXService : ServiceBase<DDLX>
    {
        public DDLXService() :
            base()
        { }

    }
}
