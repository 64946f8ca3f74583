/*
 * Empty model deriving ModelBase; GHSWLZService takes it as its type argument.
 */
using Grady.Core;


namespace API.Web.Models
{
	public class GHSWLZ : ModelBase
	{
		public GHSWLZ()
		{
		}

	}
}
