/*
 * Sends an SMS verification code through an HTTP JSON gateway and later checks codes that users
 * enter. Send reads the gateway settings from an XML file and posts the template parameters. When
 * the gateway accepts, it stores the code for the user through SaveRecord. Verify looks up the
 * stored row by user, mobile and code and rejects it once it is more than five minutes old. Send
 * must run before Verify, and each new Send replaces the user's previous code.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Grady.Core;
using Grady.Data;
using Grady.Utils;
using Grady.Pay;

using System.Xml;
using System.Security.Policy;
using System.IO;
using Newtonsoft.Json;
using System.Net;

namespace API.Web.Models
{
    public  class SmsVerificationCodeService : ServiceBase<SmsVerificationCode>
    {

        public object Send(RequestWrapper request, int templateIndex)
        {
            // The name placed in the SMS template falls back to the username field when ygmc is
            // missing or empty.
            var ygmc = request["ygmc"];
            if (string.IsNullOrEmpty(ygmc))
                ygmc = request["username"];
            var sendDate = GDateTime.GetDateTime("yyyy-MM-dd HH:mm");
            

            var khmc = request["khmc"];


            // Each lookup reloads the XML file, so the settings are read from disk five times per
            // send.
            string url = GetInfoFromXML("url");
            string sid = GetInfoFromXML("sid");//账户ID
            string token = GetInfoFromXML("token");//认证Token
            string appid = GetInfoFromXML("appid");//应用ID
            string templateid = GetInfoFromXML("templateid");//模板ID
            string mobile = request["mobile"];
            string validCode = GRandom.GenVerificationCode(4);
            // Template parameters are comma-joined, so a name of staff01 and a code of 4821 give
            // staff01,4821.
            string values = ygmc + "," + validCode;

            Dictionary<string, string> param = new Dictionary<string, string>();
            param["sid"] = sid;
            param["token"] = token;
            param["appid"] = appid;
            param["templateid"] = templateid;
            param["param"] = values;
            param["mobile"] = mobile;
            string sendJson = JsonConvert.SerializeObject(param);

            string resultJson = string.Empty;
            try
            {
                // Any exception from Post becomes an error result carrying its message, including
                // the WebException that HttpWebRequest raises for an error status.
                resultJson = Post(url, sendJson);
            }
            catch (Exception ex)
            {
                return GenRet.Error("验证码发送失败", ex.Message);
            }


            if (string.IsNullOrEmpty(resultJson))
            {

                return GenRet.Error("验证码发送失败","");
            }

            // This parse sits outside the try, so a reply that is not a flat JSON object, or that
            // lacks a code key, throws to the caller.
            var data = JsonConvert.DeserializeObject<Dictionary<string, string>>(resultJson);
            if (data["code"].Equals("000000"))
            {
                // The code is stored only after the gateway accepts it, keyed by the usercode and
                // mobile from the request.
                var insertResult = SaveRecord(request["usercode"], request["mobile"], validCode);
                if (insertResult > 0)
                {
                    return GenRet.Success("验证码发送成功", "");
                }
            }
            return GenRet.Error("验证码发送失败", "");

        }

        /// <summary>
        /// 保存验证记录
        /// </summary>
        /// <returns></returns>
        private int SaveRecord(string userCode, string mobile, string verificationCode)
        {
            // This is an upsert: a probe for any row with this user code decides between insert
            // and update, so each user keeps one row holding the latest code. The returned row
            // count is what Send checks for success.
            int result = 0;
            var pq = ParamQuery.Instance()
                   .Select("top 1 1")
                   .From("PrineNex_SmsVerificationCode")
                   .AndWhere("UserCode", userCode);

            var exist = base.GetField<int>(pq);

            //短信验证表不存在记录
            if (exist == 0)
            {
                ParamInsert pi = ParamInsert.Instance()
                   .Insert("PrineNex_SmsVerificationCode")
                   .Column("UserCode", userCode)
                   .Column("Mobile", mobile)
                   .Column("VerificationCode", verificationCode)
                   .Column("SendDate", GDateTime.GetDateTime("yyyy-MM-dd HH:mm:ss"));

                result = base.Insert(pi);
            }
            else
            {

                ParamUpdate pu = ParamUpdate.Instance()
                   .Update("PrineNex_SmsVerificationCode")
                   .Column("Mobile", mobile)
                   .Column("VerificationCode", verificationCode)
                   .Column("SendDate", GDateTime.GetDateTime("yyyy-MM-dd HH:mm:ss"))
                   .AndWhere("UserCode", userCode);

                result = base.Update(pu);
            }
            return result;

        }

        /// <summary>
        /// 校验
        /// </summary>
        /// <param name="userCode"></param>
        /// <param name="mobile"></param>
        /// <param name="verificationCode"></param>
        /// <returns></returns>
        public Tuple<bool,string> Verify(string userCode, string mobile, string verificationCode)
        {
            var pq = ParamQuery.Instance()
                .Select("UserCode,Mobile,VerificationCode,SendDate")
                .From("PrineNex_SmsVerificationCode")
                .AndWhere("UserCode", userCode)
                .AndWhere("Mobile", mobile)
                .AndWhere("VerificationCode", verificationCode);

            // A null model means no row matches all of user, mobile and code together, so a wrong
            // code and an unknown user get the same message.
            var model = base.GetModel(pq);
            if (model == null)
                return Tuple.Create(false, "对不起,验证码不存在");
            // The code stays valid while the elapsed minutes are at most 5, so a difference of 5
            // passes and 6 is rejected as expired.
            int sendTime = GDateTime.StrDateDiffMinutes(model.SendDate.ToString("yyyy-MM-dd HH:mm:ss"), 0);
            //sendTime：发送短信到验证时的时间,参数1：用户选择发送短信的时间，参数2：验证短信时的时间
            if (sendTime > 5)
                return Tuple.Create(false, "对不起,验证码已过期");
            return Tuple.Create(true, "");
        }

        /// <summary>
        /// 获取配置(xml)
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private string GetInfoFromXML(string key)
        {
            string xmlPath = AppDomain.CurrentDomain.BaseDirectory + "Config/SmsConfig.xml";
            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            xml.Load(xmlPath);
            XmlNode root = xml.SelectSingleNode("SmsConfig"); //找到Config

            // A missing SmsConfig root or key element makes SelectSingleNode return null, and
            // reading InnerText then throws.
            string resultInfo = root.SelectSingleNode(key).InnerText;
            return resultInfo;
        }

        public static string Post(string url, string jsondata)
        {
            var webreq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            webreq.ContentType = "application/json";
            webreq.Method = "POST";

            // The JSON body is written with StreamWriter's default UTF-8 encoding, and the using
            // block closes the request stream before GetResponse is called.
            using (var sw = new System.IO.StreamWriter(webreq.GetRequestStream()))
            {
                sw.Write(jsondata);
                sw.Flush();
                sw.Close();
            }

            HttpWebResponse httpwebres = (System.Net.HttpWebResponse)webreq.GetResponse();

            using (var reader = new StreamReader(httpwebres.GetResponseStream()))
            {
                var content = reader.ReadToEnd();
                return content;
            }
        }
    }
}
