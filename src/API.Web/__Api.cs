using System.Web;
using System.Web.Http;
using Grady.Core;
using Grady.Data;
using API.Web.Models;

namespace API.Web.Controllers
{
    public partial class BillShareApiController : ApiController
    {
    }
}
