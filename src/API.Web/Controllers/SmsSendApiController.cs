/*
 * Serves two SMS verification-code actions. GetCode checks that five request fields are present
 * and then passes the whole request to SmsVerificationCodeService.Send. VerifyCode reads usercode,
 * mobile and code from a JSON body and asks the same service to verify them. Each check returns a
 * tuple whose first item is success and whose second is the message that GenRet.Error sends back.
 */
using API.Web.Models;
using Grady.Core;
using System;
using System.Net.Http;
using System.Transactions;
using System.Web;
using System.Web.Http;
using System.Web.Http.Filters;
using Grady.Utils;
using Grady.Pay;

namespace API.Web.Controllers
{
    public class SmsSendApiController : ApiController
    {
        public Object GetCode(RequestWrapper request)
        {
            var result = CheckArgumentForGetCode(request);
            // The check stops at its first empty field, so each failed call reports only one
            // missing field.
            if (!result.Item1)
                return GenRet.Error(result.Item2);

            // The service's result goes back as it is, without GenRet wrapping.
            var ret = new SmsVerificationCodeService().Send(request, 0);

            return ret;
        }


        /// <summary>
        /// 验证验证码
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public Object VerifyCode(Object request)
        {
            // The body is expected to be a JSON object; a key missing from it comes back as a null
            // string.
            var data = request as Newtonsoft.Json.Linq.JObject;

            var usercode = data.Value<string>("usercode");
            var mobile = data.Value<string>("mobile");
            var code = data.Value<string>("code");

            var result = new SmsVerificationCodeService().Verify(usercode, mobile, code);
            if (!result.Item1)
                return GenRet.Error(result.Item2);

            return GenRet.Success("验证成功");
        }

        /// <summary>
        /// Fields are checked in the order usercode, username, khmc, ygmc, mobile, and an empty or
        /// absent value fails. Success carries an empty message.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForGetCode(RequestWrapper request)
        {
            if (string.IsNullOrEmpty(request["usercode"]))
                return Tuple.Create(false, "对不起,usercode不能为空");
            if (string.IsNullOrEmpty(request["username"]))
                return Tuple.Create(false, "对不起,username不能为空");
            if (string.IsNullOrEmpty(request["khmc"]))
                return Tuple.Create(false, "对不起,khmc不能为空");
            if (string.IsNullOrEmpty(request["ygmc"]))
                return Tuple.Create(false, "对不起,ygmc不能为空");
            if (string.IsNullOrEmpty(request["mobile"]))
                return Tuple.Create(false, "对不起,手机不能为空");

            return Tuple.Create(true, "");
        }
    }

}
