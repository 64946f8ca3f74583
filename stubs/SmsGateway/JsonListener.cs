// JsonListener: the HTTP part of the outside-service stand-ins SmsGateway and LorraroServer (LorraroServer compiles this
// file too), for development and tests; not part of the product. An HttpListener on a url's host and port that hands each
// request for that url's path and verb to Answer and sends back its status and body as JSON; anything else answers 404.
using System;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace StandIns
{
    public abstract class JsonListener : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string method, path;

        protected JsonListener(string method, string url)
        {
            this.method = method;
            var uri = new Uri(url);
            path = uri.AbsolutePath;
            listener.Prefixes.Add(uri.GetLeftPart(UriPartial.Authority) + "/");
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        /// <summary>The status and the body of the answer to a request for the url</summary>
        protected abstract Tuple<int, object> Answer(HttpListenerRequest request);

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                if (context.Request.HttpMethod != method || context.Request.Url.AbsolutePath != path)
                {
                    response.StatusCode = 404;
                    return;
                }
                var answer = Answer(context.Request);
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer.Item2));
                response.StatusCode = answer.Item1;
                response.ContentType = "application/json;charset=utf-8";
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                try { response.StatusCode = 500; } catch (Exception) { }
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
