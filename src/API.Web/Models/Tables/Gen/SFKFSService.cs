using Bralalia.Core;
using Bralalia.Data;

namespace API.Web.Models
{
	public class SFKFSService : ServiceBase<SFKFS>
	{
	}
}
