/*
 * Model deriving ModelBase with two string properties, SXDM and SXMC.
 */
using Grady.Core;

namespace API.Web.Models
{
    public class FJSX10 : ModelBase
    {
        public FJSX10()
        {
        }

        public string SXDM { get; set; }

        public string SXMC { get; set; }

    }
}
