/*
 * Model deriving ModelBase with two string properties, KMDM and KMMC.
 */
using Grady.Core;


namespace API.Web.Models
{
	public class FYKM : ModelBase
	{
		public FYKM()
		{
		}

		public string KMDM { get; set; }

		public string KMMC { get; set; }
		
	}
}
