/*
 * A ModelBase record with three string fields and no logic.
 */
using Grady.Core;

namespace API.Web.Models
{
	public class SFKFS : ModelBase
	{
		public string FSDM { get; set; }
		public string FSMC { get; set; }
		public string XTMR { get; set; }
	}
}
