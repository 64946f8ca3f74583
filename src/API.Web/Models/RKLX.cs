/*
 * Declares the RKLX model and an empty service type built on ServiceBase<RKLX>.
 */
using Grady.Core;
using Grady.Data;

namespace API.Web.Models
{
    public class RKLXService:ServiceBase<RKLX>
    {
    }

    public class RKLX:ModelBase
    {
        public string LXDM { get; set; }

        public string LXMC { get; set; }

        /// <summary>
        /// XTMR is a plain int rather than a nullable one, so it reads as 0 when unset.
        /// </summary>
        public int XTMR { get; set; }

    }
}
