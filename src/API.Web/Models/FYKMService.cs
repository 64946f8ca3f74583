/** FYKM Service定制代码入口 **/

using Grady.Core;

namespace API.Web.Models
{
	/// <summary>
	/// Adds nothing, so all its behaviour comes from ServiceBase&lt;FYKM&gt;.
	/// </summary>
	public class FYKMService : ServiceBase<FYKM>
	{
		
	}
}
