/*
 * Forwards a dynamic request body to UIConfigureService.Edit and returns the service's result
 * unchanged.
 */
using API.Web.Models;
using Grady.Core;
using System;
using System.Web;
using System.Web.Http;

namespace API.Web.Controllers
{
    public class UIConfigureApiController : ApiController
    {
        public Object Edit(dynamic request)
        {
            var s = new UIConfigureService();
            var ret = s.Edit(request);
            return ret;
        }
    }
}
