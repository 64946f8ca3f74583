   /*
    * Declares FHLX, a ModelBase record, and FHLXService, which takes all its behaviour unchanged
    * from ServiceBase<FHLX>.
    */
   using Grady.Core;

namespace API.Web.Models
{
    public class FHLXService:ServiceBase<FHLX>
    {
    }

    public class FHLX:ModelBase
    {
        public string LXDM { get; set; }

        public string LXMC { get; set; }

        /// <summary>
        /// XTMR and BYZD5 are non-nullable ints, so they read 0 when never set.
        /// </summary>
        public int XTMR { get; set; }

        public int BYZD5 { get; set; }
    }
}
