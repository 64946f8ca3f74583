/*
 * Obtains a token from a remote host and returns it to the caller. It reads settings through
 * LorraroService and builds a signed GET request from them. It then sends the request and returns
 * the token field of the JSON reply, wrapped in a GenRet success result. When no response comes
 * back, it returns a GenRet error result instead.
 */
using API.Web.Models;
using Grady.Core;
using Grady.Utils;
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace API.Web.Controllers
{
    public class LORRAROApiController : ApiController
    {
        /// <summary>
        /// The requests argument is never read; the token depends only on the configured settings
        /// and the current UTC time.
        /// </summary>
        public object GetSign(RequestWrapper requests)
        {
          
            var lorraroService=  new LorraroService();
            string URL = lorraroService.GetInfoFromXML("HostUrl") + lorraroService.GetInfoFromXML("TokenUrl");
            // Seconds since the Unix epoch plus 2592000 (30 × 86400), so the exp argument asks for
            // an expiry 30 days from now; Convert.ToInt64 rounds away the fractional seconds.
            TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            string GET_TOKEN_TIMESTAMP = string.Empty;
            GET_TOKEN_TIMESTAMP = (Convert.ToInt64(ts.TotalSeconds) + 2592000).ToString();

            Dictionary<string, string> args = new Dictionary<string, string>();
            args.Add("exp", GET_TOKEN_TIMESTAMP);
            args.Add("scope", "*");

            // Recomputed without the offset, so this plain current time is what both the
            // authorization value and the Timestamp header carry.
            ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            GET_TOKEN_TIMESTAMP = Convert.ToInt64(ts.TotalSeconds).ToString();
            string query_string = lorraroService.CreateQueryString(args);
            string authorization = lorraroService.CreateAuthorization(GET_TOKEN_TIMESTAMP, query_string);
            // The '?' is added only for a non-empty query string, so with no arguments the request
            // goes to URL alone.
            HttpWebRequest getTokenRequest = (HttpWebRequest)WebRequest.Create(URL + (query_string == "" ? "" : "?") + query_string);
            getTokenRequest.Method = "GET";
            getTokenRequest.ContentType = "application/x-www-form-urlencoded";
            getTokenRequest.CookieContainer = new CookieContainer();
            getTokenRequest.Headers["Authorization"] = authorization;
            getTokenRequest.Headers["Timestamp"] = GET_TOKEN_TIMESTAMP;
            WebResponse response = null;
            // A WebException, which includes non-success HTTP statuses, leaves response null and
            // leads to the error result below instead of propagating.
            try { response = getTokenRequest.GetResponse(); } catch (WebException) { }
            if (response == null)
            {
                return Grady.Core.GenRet.Error("鉴权获取失败,请重新获取", "");
            }
            HttpWebResponse getTokenResponse = (HttpWebResponse)getTokenRequest.GetResponse();
            Stream myResponseStream = getTokenResponse.GetResponseStream();
            StreamReader myStreamReader = new StreamReader(myResponseStream, Encoding.GetEncoding("utf-8"));
            string token = myStreamReader.ReadToEnd();
            // The body has to be a JSON object with a token property; any other body throws here
            // rather than producing a GenRet error.
            JObject jb = (JObject)JsonConvert.DeserializeObject(token);
            token = jb["token"].ToString();
            myStreamReader.Close();
            myResponseStream.Close();

            var result= new Dictionary<string, string>();
            result.Add("token", token);
            return Grady.Core.GenRet.Success("请求成功", result);
          

        }

    }

}
