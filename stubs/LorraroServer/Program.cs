// LorraroServer: a small stand-in for the LORRARO token service, for development and tests; not part of the product.
// It listens on HostUrl of the app's Config/LorraroConfig.xml and takes that file's AccessKey / SecretKey as the key pair
// it issued. GET TokenUrl?exp=…&scope=… with headers Timestamp (Unix seconds) and Authorization =
// base64("HMAC-SHA1 " + AccessKey + ":" + hex(HMAC-SHA1(SecretKey, Timestamp + "\n" + hex(SHA1(query string))))):
// the signature is checked the same way it is made, and a fresh timestamp (5 minutes) is required. Answers 200
// { token, exp }, or 401 { error } for a refused call. A test reads Tokens (issued) and may change SecretKey.
// The HTTP part is ../SmsGateway/JsonListener.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace LorraroServer
{
    /// <summary>
    /// Usage: LorraroServer.exe [path of the app's Config/LorraroConfig.xml, default src/API.Web/Config/LorraroConfig.xml]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string config = args.Length > 0 ? args[0] : "src/API.Web/Config/LorraroConfig.xml";
            using (var server = Server.Start(config))
            {
                Console.WriteLine("LorraroServer: listening on {0}{1}", server.HostUrl, server.TokenUrl);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }

    public sealed class Server : StandIns.JsonListener
    {
        public readonly string HostUrl, TokenUrl, AccessKey;
        /// <summary>The secret of the issued key pair</summary>
        public string SecretKey;
        public readonly List<string> Tokens = new List<string>();

        private Server(XElement config) : base("GET", (string)config.Element("HostUrl") + (string)config.Element("TokenUrl"))
        {
            HostUrl = (string)config.Element("HostUrl");
            TokenUrl = (string)config.Element("TokenUrl");
            AccessKey = (string)config.Element("AccessKey");
            SecretKey = (string)config.Element("SecretKey");
        }

        /// <summary>Starts the service on HostUrl and with the key pair of the given LorraroConfig.xml</summary>
        public static Server Start(string configFile)
        {
            return new Server(XElement.Load(configFile));
        }

        protected override Tuple<int, object> Answer(HttpListenerRequest request)
        {
            string[] url = request.RawUrl.Split(new[] { '?' }, 2);
            string query = url.Length > 1 ? url[1] : "";
            string refusal = Check(query, request.Headers["Timestamp"], request.Headers["Authorization"]);
            Console.WriteLine("LorraroServer: GET ?{0} -> {1}", query, refusal ?? "token");
            if (refusal != null)
                return Tuple.Create(401, (object)new { error = refusal });
            string token = Guid.NewGuid().ToString("N");
            lock (Tokens) Tokens.Add(token);
            return Tuple.Create(200, (object)new { token, exp = request.QueryString["exp"] });
        }

        /// <summary>Null when the signature is good, else why not</summary>
        private string Check(string query, string timestamp, string authorization)
        {
            long seconds;
            if (!long.TryParse(timestamp, out seconds) || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) > 300)
                return "timestamp missing or expired";
            string signInfo;
            try { signInfo = Encoding.UTF8.GetString(Convert.FromBase64String(authorization ?? "")); }
            catch (FormatException) { return "authorization is not base64"; }
            string prefix = "HMAC-SHA1 " + AccessKey + ":";
            if (!signInfo.StartsWith(prefix, StringComparison.Ordinal))
                return "unknown access key";
            string sha1;
            using (var sha = SHA1.Create())
                sha1 = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(query)));
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(SecretKey)))
                if (signInfo.Substring(prefix.Length) != Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(timestamp + "\n" + sha1))))
                    return "signature mismatch";
            return null;
        }

        private static string Hex(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }
    }
}
