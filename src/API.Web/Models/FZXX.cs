/*
 * Model deriving ModelBase: two strings plus two non-nullable ints, IsSelected and XTMR, which
 * default to 0.
 */
using Grady.Core;


namespace API.Web.Models
{
    public class FZXX : ModelBase
    {
        public FZXX()
        {
        }

        public string FZDM { get; set; }

        public string FZMC { get; set; }

        public int IsSelected { get; set; }

        public int XTMR { get; set; }
    }
}
