// ErpDb: a stand-in for the ERP's SQL Server database, for development and tests, not part of the product.
// A connection: one SQLite connection to the database file named by the connection string ("Data Source=<path>",
// where <path> may contain |DataDirectory|) or, when set, by the environment variable ERPDB_FILE (read at every
// Open, so that each test can use a fresh file). The first open of an empty file creates the schema (Schema.cs).
// The connections that one thread (one web request) has open on a file share one SQLite connection: on SQL Server a
// request's second connection may write while its first holds a transaction on other rows (e.g. a goods code counter
// written by another service during the goods' save); SQLite locks the whole file, so two SQLite connections would wait
// for each other until the busy timeout. Shared, the second connection's statements run in the first one's transaction.

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace ErpDb
{
    /// <summary>
    /// A connection to the stand-in database
    /// </summary>
    public sealed class ErpDbConnection : DbConnection
    {
        /// <summary>
        /// The environment variable that, when set, names the database file instead of the connection string
        /// </summary>
        public const string FileVariable = "ERPDB_FILE";

        /// <summary>
        /// How long a command waits for another connection's lock before it fails (milliseconds)
        /// </summary>
        private const int BusyTimeout = 10000;

        /// <summary>
        /// The SQLite connections open on this thread, by file, with their number of users
        /// </summary>
        [ThreadStatic]
        private static Dictionary<string, Shared> shared;

        private sealed class Shared
        {
            public SqliteConnection Connection;
            public int Users;
        }

        private string connectionString = string.Empty;
        private string path = string.Empty;

        internal SqliteConnection Inner { get; private set; }

        public override string ConnectionString
        {
            get { return connectionString; }
            set { connectionString = value ?? string.Empty; }
        }

        public override string Database
        {
            get { return "main"; }
        }

        /// <summary>
        /// The database file (known once open)
        /// </summary>
        public override string DataSource
        {
            get { return path; }
        }

        public override string ServerVersion
        {
            get { return Inner == null ? string.Empty : Inner.ServerVersion; }
        }

        public override ConnectionState State
        {
            get { return Inner == null ? ConnectionState.Closed : ConnectionState.Open; }
        }

        public override void Open()
        {
            if (Inner != null)
                throw new InvalidOperationException("The connection is already open.");
            path = ResolvePath(connectionString);
            if (shared == null)
                shared = new Dictionary<string, Shared>();
            Shared open;
            if (shared.TryGetValue(path, out open))
            {
                open.Users++;
                Inner = open.Connection;
                return;
            }
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            var builder = new SqliteConnectionStringBuilder { DataSource = path, Version = 3, DefaultTimeout = BusyTimeout / 1000 };
            var inner = new SqliteConnection(builder.ConnectionString);
            try
            {
                inner.Open();
                using (var cmd = inner.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA busy_timeout = " + BusyTimeout;
                    cmd.ExecuteNonQuery();
                }
                Schema.EnsureCreated(inner, path, DataDirectory());
            }
            catch
            {
                inner.Dispose();
                throw;
            }
            Inner = inner;
            shared[path] = new Shared { Connection = inner, Users = 1 };
        }

        public override void Close()
        {
            if (Inner == null)
                return;
            Shared open;
            if (shared != null && shared.TryGetValue(path, out open) && open.Connection == Inner)
            {
                if (--open.Users == 0)
                {
                    shared.Remove(path);
                    Inner.Dispose();
                }
            }
            else
                Inner.Dispose();
            Inner = null;
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException("The ERP stand-in has one database.");
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            if (Inner == null)
                throw new InvalidOperationException("The connection is not open.");
            return new ErpDbTransaction(this, Inner.BeginTransaction(IsolationLevel.Serializable));
        }

        protected override DbCommand CreateDbCommand()
        {
            return new ErpDbCommand { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The folder that |DataDirectory| stands for: what ASP.NET sets (the web root's App_Data), else App_Data
        /// under the application's base directory
        /// </summary>
        internal static string DataDirectory()
        {
            string folder = AppDomain.CurrentDomain.GetData("DataDirectory") as string;
            if (string.IsNullOrEmpty(folder))
                folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data");
            return folder;
        }

        private static string ResolvePath(string connectionString)
        {
            string file = Environment.GetEnvironmentVariable(FileVariable);
            if (string.IsNullOrEmpty(file))
            {
                var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
                object value;
                if (!builder.TryGetValue("Data Source", out value) || string.IsNullOrWhiteSpace(value as string))
                    throw new ArgumentException("The connection string names no Data Source, and " + FileVariable + " is not set.");
                file = ((string)value).Trim();
                const string macro = "|DataDirectory|";
                int at = file.IndexOf(macro, StringComparison.OrdinalIgnoreCase);
                if (at >= 0)
                {
                    string rest = file.Substring(at + macro.Length).TrimStart('\\', '/');
                    file = Path.Combine(DataDirectory(), rest);
                }
            }
            file = file.Replace('\\', Path.DirectorySeparatorChar);
            return Path.GetFullPath(file);
        }
    }
}
