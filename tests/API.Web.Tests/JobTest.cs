using System;
using System.Data.Common;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace API.Web.Tests
{
    /// <summary>
    /// Base of the job tests: the program started once through the IIS stand-in on src/API.Web,
    /// and a fresh ERP stand-in database per test that the test fills with its own rows.
    /// </summary>
    public abstract class JobTest : IDisposable
    {
        /// <summary>
        /// The program is started on first use and shared by every test in the run.
        /// </summary>
        private static readonly Lazy<string> BaseUrl = new Lazy<string>(StartProgram);
        private static IisHost.Server server;
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        protected readonly string DbFile;

        protected JobTest()
        {
            // A new file name per test keeps one test's rows out of the next.
            DbFile = Path.Combine(Path.GetTempPath(), "erp-test-" + Guid.NewGuid().ToString("N") + ".db");
            Environment.SetEnvironmentVariable(ErpDb.ErpDbConnection.FileVariable, DbFile);
        }

        public void Dispose()
        {
            // The variable is cleared before the file is deleted, so nothing else picks up a path
            // that no longer exists.
            Environment.SetEnvironmentVariable(ErpDb.ErpDbConnection.FileVariable, null);
            File.Delete(DbFile);
        }

        /// <summary>The repository's root</summary>
        protected static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                // Walks up until the web root is found. If it never is, dir becomes null and this
                // throws.
                while (!File.Exists(Path.Combine(dir.FullName, "src", "API.Web", "Web.config")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        private static string StartProgram()
        {
            // Port 0 makes the system pick a free port. The listener is stopped so the program can
            // bind it. Another process could take it in between.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string prefix = "http://127.0.0.1:" + port + "/";
            // the stand-in loads the app's own tables from the web root's App_Data when it makes a database
            AppDomain.CurrentDomain.SetData("DataDirectory", Path.Combine(RepoRoot, "src", "API.Web", "App_Data"));
            server = IisHost.Server.Start(Path.Combine(RepoRoot, "src", "API.Web"), prefix);
            return prefix;
        }

        /// <summary>The web application's domain, where the in-app stand-ins run</summary>
        protected static AppDomain AppDomainOfProgram
        {
            // Reading BaseUrl.Value starts the program first, so server is set.
            get { return BaseUrl.Value == null ? null : server.AppDomain; }
        }

        /// <summary>Runs SQL on this test's database (the stand-in creates its schema on first open)</summary>
        protected int Sql(string sql, params object[] args)
        {
            return Run(sql, args, cmd => cmd.ExecuteNonQuery());
        }

        /// <summary>The first column of the first row of a query on this test's database (null when none)</summary>
        protected object Value(string sql, params object[] args)
        {
            return Run(sql, args, cmd => cmd.ExecuteScalar());
        }

        private T Run<T>(string sql, object[] args, Func<DbCommand, T> action)
        {
            // Forces the program, and with it DataDirectory, to exist before the database is
            // opened.
            Assert.NotNull(BaseUrl.Value);
            using (DbConnection conn = ErpDb.ErpDbFactory.Instance.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + DbFile;
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    for (int i = 0; i < args.Length; i++)
                    {
                        var p = cmd.CreateParameter();
                        // Arguments bind by position as @0, @1, …. A null becomes DBNull.
                        p.ParameterName = "@" + i;
                        p.Value = args[i] ?? DBNull.Value;
                        cmd.Parameters.Add(p);
                    }
                    return action(cmd);
                }
            }
        }

        /// <summary>GET a path of the program, answer as text</summary>
        protected static string GetText(string path)
        {
            var response = Client.GetAsync(BaseUrl.Value + path).Result;
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>GET a path of the program, answer as JSON</summary>
        protected static JObject Get(string path)
        {
            return JObject.Parse(GetText(path));
        }

        /// <summary>GET a path of the program, answer as bytes</summary>
        protected static byte[] GetBytes(string path)
        {
            return Client.GetByteArrayAsync(BaseUrl.Value + path).Result;
        }

        /// <summary>POST a text body to a path of the program, answer as text</summary>
        protected static string PostText(string path, string body)
        {
            return PostText(path, new StringContent(body, Encoding.UTF8));
        }

        /// <summary>POST a JSON body to a path of the program, answer as JSON</summary>
        protected static JObject Post(string path, object body)
        {
            // A string body is sent unchanged, so a test can post raw or malformed JSON.
            var content = new StringContent(body is string ? (string)body : JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            var response = Client.PostAsync(BaseUrl.Value + path, content).Result;
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>POST a body (e.g. multipart files) to a path of the program, answer as text</summary>
        protected static string PostText(string path, HttpContent content)
        {
            return Client.PostAsync(BaseUrl.Value + path, content).Result.Content.ReadAsStringAsync().Result;
        }
    }
}
