// SmsGateway: a small stand-in for the UCPaaS SMS gateway (POST /ol/sms/sendsms), for development and tests; not part of
// the product. It listens on the url of the app's Config/SmsConfig.xml and takes that file's account (sid, token, appid,
// templateid) as the one it knows. It checks a send call's JSON { sid, token, appid, templateid, param, mobile } as the
// gateway does (known account, its token and app, its template with as many parameters as the template has, a mobile
// number), answers in the gateway's JSON ({ code, msg, count, create_date, mobile, smsid, uid }; code "000000" = sent;
// the other codes are this stand-in's own) and keeps each message it sent: the console shows it, a test reads Messages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SmsGateway
{
    /// <summary>
    /// Usage: SmsGateway.exe [path of the app's Config/SmsConfig.xml, default src/API.Web/Config/SmsConfig.xml]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string config = args.Length > 0 ? args[0] : "src/API.Web/Config/SmsConfig.xml";
            using (var server = Server.Start(config))
            {
                Console.WriteLine("SmsGateway: listening on {0}", server.Url);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }

    /// <summary>
    /// A text message the gateway sent
    /// </summary>
    public class Message
    {
        public string Mobile, TemplateId, Param;

        /// <summary>The template's parameters, in order (the last one of template 40795 is the verification code)</summary>
        public string[] Params { get { return Param.Split(','); } }
    }

    public sealed class Server : StandIns.JsonListener
    {
        /// <summary>Number of parameters of the account's template (the app fills 40795 with the name and the code)</summary>
        private const int TemplateParams = 2;
        private readonly Dictionary<string, string> account;
        public readonly string Url;
        public readonly List<Message> Messages = new List<Message>();

        private Server(XElement config) : base("POST", (string)config.Element("url"))
        {
            account = new[] { "sid", "token", "appid", "templateid" }.ToDictionary(k => k, k => (string)config.Element(k));
            Url = (string)config.Element("url");
        }

        /// <summary>Starts the gateway on the url and with the account of the given SmsConfig.xml</summary>
        public static Server Start(string configFile)
        {
            return new Server(XElement.Load(configFile));
        }

        protected override Tuple<int, object> Answer(HttpListenerRequest request)
        {
            var answer = new Dictionary<string, string> { { "code", "000000" }, { "msg", "OK" } };
            JObject call;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                try { call = JObject.Parse(reader.ReadToEnd()); }
                catch (JsonException) { call = null; }
            }
            string refusal = Check(call);
            if (refusal != null)
            {
                answer["code"] = refusal.Substring(0, 6);
                answer["msg"] = refusal.Substring(7);
                return Tuple.Create(200, (object)answer);
            }
            var message = new Message { Mobile = (string)call["mobile"], TemplateId = (string)call["templateid"], Param = (string)call["param"] };
            lock (Messages) Messages.Add(message);
            Console.WriteLine("SmsGateway: to {0}, template {1}: {2}", message.Mobile, message.TemplateId, message.Param);
            answer["count"] = "1";
            answer["create_date"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            answer["mobile"] = message.Mobile;
            answer["smsid"] = Guid.NewGuid().ToString("N");
            answer["uid"] = (string)call["uid"] ?? "";
            return Tuple.Create(200, (object)answer);
        }

        /// <summary>Null when the call may be sent, else "code msg"</summary>
        private string Check(JObject call)
        {
            if (call == null)
                return "100001 请求包体不是JSON";
            foreach (var key in new[] { "sid", "token", "appid", "templateid", "param", "mobile" })
                if (string.IsNullOrEmpty((string)call[key]))
                    return "100002 缺少参数" + key;
            if ((string)call["sid"] != account["sid"])
                return "100003 账户不存在";
            if ((string)call["token"] != account["token"])
                return "100004 token错误";
            if ((string)call["appid"] != account["appid"])
                return "100005 应用不属于该账户";
            if ((string)call["templateid"] != account["templateid"])
                return "100006 模板不存在";
            if (((string)call["param"]).Split(',').Length != TemplateParams)
                return "100007 模板参数个数不匹配";
            if (!Regex.IsMatch((string)call["mobile"], @"^1\d{10}$"))
                return "100008 手机号码不合法";
            return null;
        }
    }
}
