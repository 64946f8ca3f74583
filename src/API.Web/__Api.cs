using System.Web;
using System.Web.Http;
using Bralalia.Core;
using Bralalia.Data;
using API.Web.Models;

namespace API.Web.Controllers
{
    public partial class BillShareApiController : ApiController
    {
    }
}
