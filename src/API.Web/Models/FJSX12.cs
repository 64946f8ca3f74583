/*
 * Model deriving ModelBase with two string properties, SXDM and SXMC.
 */
using Grady.Core;

namespace API.Web.Models
{
    public class FJSX12 : ModelBase
    {
        public FJSX12()
        {
        }

        public string SXDM { get; set; }

        public string SXMC { get; set; }

    }
}
