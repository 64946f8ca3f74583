/*
 * Model deriving ModelBase: strings LBDM and LBMC plus int XTMR.
 */
using Grady.Core;


namespace API.Web.Models
{
	public class GHSLB : ModelBase
	{
		public GHSLB()
		{
		}

		public string LBDM { get; set; }

		public string LBMC { get; set; }

        public int XTMR { get; set; }
	}
}
