/*
 * Binds ServiceBase to SFKFS records, adding no members of its own.
 */
using Grady.Core;
using Grady.Data;

namespace API.Web.Models
{
	public class SFKFSService : ServiceBase<SFKFS>
	{
	}
}
