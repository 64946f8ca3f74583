// IisHost: a small stand-in for IIS, for development and tests; not part of the product.
// An HttpListener takes each request and hands it to the real ASP.NET pipeline of the web root
// (System.Web.Hosting.ApplicationHost + HttpRuntime.ProcessRequest), then sends back its answer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace IisHost
{
    /// <summary>
    /// Usage: IisHost.exe &lt;web root&gt; &lt;prefix, e.g. http://127.0.0.1:8080/&gt;
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: IisHost.exe <web root> <prefix, e.g. http://127.0.0.1:8080/>");
                return 2;
            }
            using (var server = Server.Start(args[0], args[1]))
            {
                Console.WriteLine("IisHost: serving {0} on {1}", Path.GetFullPath(args[0]), args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }

    /// <summary>
    /// The listener, in the caller's domain
    /// </summary>
    public sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly AppHost app;

        private Server(string webRoot, string prefix)
        {
            // as under IIS, the application's base directory ends with a separator (the app appends "Config/…" to it)
            string root = Path.GetFullPath(webRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            app = (AppHost)ApplicationHost.CreateApplicationHost(typeof(AppHost), "/", root);
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public static Server Start(string webRoot, string prefix)
        {
            return new Server(webRoot, prefix);
        }

        /// <summary>
        /// The web application's domain (tests reach the stand-ins that run in it)
        /// </summary>
        public AppDomain AppDomain
        {
            get { return app.Domain; }
        }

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
            var request = context.Request;
            var response = context.Response;
            try
            {
                var body = new MemoryStream();
                request.InputStream.CopyTo(body);
                var headers = request.Headers.AllKeys.Select(k => new[] { k, request.Headers[k] }).ToArray();
                // the listener reads the request line as Latin-1: take its bytes back as the client's UTF-8
                string rawUrl = Encoding.UTF8.GetString(Encoding.GetEncoding(28591).GetBytes(request.RawUrl));
                string query = rawUrl.Contains("?") ? rawUrl.Substring(rawUrl.IndexOf('?') + 1) : string.Empty;
                var answer = app.Process(request.HttpMethod, request.Url.AbsolutePath, query,
                    headers, body.ToArray(), request.RemoteEndPoint.Address.ToString(), request.LocalEndPoint.Port);
                response.StatusCode = answer.Status;
                foreach (var h in answer.Headers)
                {
                    if (h[0].Equals("Content-Length", StringComparison.OrdinalIgnoreCase) || h[0].Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (h[0].Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) response.ContentType = h[1];
                    else response.AddHeader(h[0], h[1]);
                }
                response.ContentLength64 = answer.Body.Length;
                response.OutputStream.Write(answer.Body, 0, answer.Body.Length);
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

    /// <summary>
    /// An answer of the pipeline
    /// </summary>
    [Serializable]
    public class Answer
    {
        public int Status = 200;
        public List<string[]> Headers = new List<string[]>();
        public byte[] Body;
    }

    /// <summary>
    /// Lives in the web application's domain and runs requests through HttpRuntime
    /// </summary>
    public class AppHost : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public AppDomain Domain
        {
            get { return AppDomain.CurrentDomain; }
        }

        public Answer Process(string verb, string path, string query, string[][] headers, byte[] body, string remoteAddress, int localPort)
        {
            var worker = new WorkerRequest(verb, path, query, headers, body, remoteAddress, localPort);
            HttpRuntime.ProcessRequest(worker);
            worker.Done.WaitOne();
            worker.Answer.Body = worker.Output.ToArray();
            return worker.Answer;
        }
    }

    /// <summary>
    /// One request as ASP.NET sees it
    /// </summary>
    internal class WorkerRequest : HttpWorkerRequest
    {
        private readonly string verb, path, query, remoteAddress;
        private readonly string[][] headers;
        private readonly byte[] body;
        private readonly int localPort;
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        public readonly MemoryStream Output = new MemoryStream();
        public readonly Answer Answer = new Answer();

        public WorkerRequest(string verb, string path, string query, string[][] headers, byte[] body, string remoteAddress, int localPort)
        {
            this.verb = verb;
            this.path = path;
            this.query = query;
            this.headers = headers;
            this.body = body;
            this.remoteAddress = remoteAddress;
            this.localPort = localPort;
        }

        public override string GetUriPath() { return path; }
        public override string GetQueryString() { return query; }
        public override string GetRawUrl() { return query.Length > 0 ? path + "?" + query : path; }
        public override string GetHttpVerbName() { return verb; }
        public override string GetHttpVersion() { return "HTTP/1.1"; }
        public override string GetRemoteAddress() { return remoteAddress; }
        /// <summary>
        /// The client's port is always 0 here, unlike IIS, which reports the port the request came
        /// from.
        /// </summary>
        public override int GetRemotePort() { return 0; }
        public override string GetLocalAddress() { return "127.0.0.1"; }
        public override int GetLocalPort() { return localPort; }
        public override string GetServerName() { return Header("Host")?.Split(':')[0] ?? "localhost"; }
        public override string GetAppPath() { return HttpRuntime.AppDomainAppVirtualPath; }
        public override string GetAppPathTranslated() { return HttpRuntime.AppDomainAppPath; }
        public override string GetFilePath() { return path; }
        public override string GetFilePathTranslated() { return MapPath(path); }
        /// <summary>
        /// Path info is always empty, so the whole path is taken as the file path and a URL such as
        /// /page.aspx/extra is not split as IIS splits it.
        /// </summary>
        public override string GetPathInfo() { return string.Empty; }

        public override string MapPath(string virtualPath)
        {
            string relative = (virtualPath ?? "/").TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(HttpRuntime.AppDomainAppPath, relative);
        }

        private string Header(string name)
        {
            var h = headers.FirstOrDefault(x => x[0].Equals(name, StringComparison.OrdinalIgnoreCase));
            return h == null ? null : h[1];
        }

        public override string GetKnownRequestHeader(int index) { return Header(GetKnownRequestHeaderName(index)); }

        public override string GetUnknownRequestHeader(string name) { return Header(name); }

        public override string[][] GetUnknownRequestHeaders()
        {
            return headers.Where(h => GetKnownRequestHeaderIndex(h[0]) < 0).ToArray();
        }

        public override byte[] GetPreloadedEntityBody() { return body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

        public override void SendStatus(int statusCode, string statusDescription) { Answer.Status = statusCode; }
        public override void SendKnownResponseHeader(int index, string value) { Answer.Headers.Add(new[] { GetKnownResponseHeaderName(index), value }); }
        public override void SendUnknownResponseHeader(string name, string value) { Answer.Headers.Add(new[] { name, value }); }
        public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var f = File.OpenRead(filename))
            {
                f.Seek(offset, SeekOrigin.Begin);
                var buffer = new byte[length < 0 ? f.Length - offset : length];
                int read = f.Read(buffer, 0, buffer.Length);
                Output.Write(buffer, 0, read);
            }
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            // Sending a response from a file handle throws here, where IIS writes the file's
            // bytes.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Flushing does nothing: the whole answer stays in Output until EndOfRequest, so unlike
        /// IIS no part of a response reaches the client early.
        /// </summary>
        public override void FlushResponse(bool finalFlush) { }
        public override void EndOfRequest() { Done.Set(); }
    }
}
