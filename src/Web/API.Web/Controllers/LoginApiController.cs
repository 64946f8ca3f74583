/*
 * Handles login: VerifyLogin reads the posted body as a JObject and passes the original dynamic
 * request to UserService.Login. It returns that service's result unchanged.
 */
using API.Web.Models;
using Grady.Core;
using Grady.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;

namespace API.Web.Controllers
{
    public class LoginApiController : ApiController
    {
        /// <summary>
        /// 验证用户登录.
        /// </summary>
        /// <param name="request">登录信息.</param>
        /// <returns></returns>
        [System.Web.Mvc.HttpPost]
        public dynamic VerifyLogin(dynamic request)
        {
            JObject model = request as JObject;
            var version = model.Value<string>("version");
            var userService = new UserService();
            var data = userService.Login(request);
            return data;
        }

        /// <summary>
        /// 按照x.x.x的格式转换版本号。
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        private int ConvertVersion(string version)
        {
            //处理一下格式
            var versionStr = version.Replace("v", "").Replace("V","").Replace(".","");
            // The letters v and V and all dots are stripped first, so "V2.0.1" becomes "201" and
            // the method returns 201. Any other non-digit text, such as "2.0-beta", makes the
            // result 0.
            if (!ValidateHelper.IsNumber(versionStr))
            {
                return 0;
            }                        
            return GConvert.To<int>(versionStr);
        }
    }
}
