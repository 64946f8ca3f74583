// ErpDb: a stand-in for the ERP's SQL Server database, for development and tests, not part of the product.
// Creates the schema on the first open of an empty database file, in one transaction:
//   1. schema.sql (embedded): the ERP tables and views-as-tables that the app uses, and the rowversion counter;
//   2. PrineNex.sql from the DataDirectory folder, when it exists: the app's own tables, SQL Server DDL that goes
//      through the T-SQL rewriter statement by statement (separated by ';' or by lines 'GO');
//   3. for every table with a LastChanged column, the two triggers of database.md section 1.4 that emulate SQL
//      Server's rowversion: each insert and each update takes the next value of one database-wide counter.

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using Mono.Data.Sqlite;

namespace ErpDb
{
    internal static class Schema
    {
        /// <summary>
        /// The file of the app's own tables, looked for in the DataDirectory folder
        /// </summary>
        public const string AppSchemaFile = "PrineNex.sql";

        private static readonly HashSet<string> ready = new HashSet<string>(StringComparer.Ordinal);
        private static readonly object gate = new object();

        /// <summary>
        /// Creates the schema when the file has none yet (checked once per file and process, and again whenever the
        /// file is empty, e.g. deleted and made anew)
        /// </summary>
        public static void EnsureCreated(SqliteConnection conn, string path, string dataDirectory)
        {
            lock (gate)
            {
                if (ready.Contains(path) && new FileInfo(path).Length > 0)
                    return;
            }
            using (var tx = conn.BeginTransaction(IsolationLevel.Serializable))
            {
                if (Scalar(conn, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = '_rowversion'") == 0)
                {
                    Execute(conn, ReadResource("ErpDb.schema.sql"));
                    string appSchema = Path.Combine(dataDirectory, AppSchemaFile);
                    if (File.Exists(appSchema))
                        foreach (var statement in SqlRewriter.Rewrite(File.ReadAllText(appSchema)))
                            if (statement.Sql != null)
                                Execute(conn, statement.Sql);
                    CreateRowVersionTriggers(conn);
                }
                tx.Commit();
            }
            lock (gate)
                ready.Add(path);
        }

        private static void CreateRowVersionTriggers(SqliteConnection conn)
        {
            var tables = new List<string>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' ORDER BY name";
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        tables.Add(reader.GetString(0));
            }
            foreach (string table in tables)
            {
                string column = null;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(" + Quote(table) + ")";
                    using (var reader = cmd.ExecuteReader())
                        while (reader.Read())
                            if (string.Equals(reader.GetString(1), "LastChanged", StringComparison.OrdinalIgnoreCase))
                                column = reader.GetString(1);
                }
                if (column == null)
                    continue;
                string body = " BEGIN UPDATE _rowversion SET v = v + 1; UPDATE " + Quote(table) + " SET " + Quote(column)
                    + " = (SELECT v FROM _rowversion) WHERE rowid = NEW.rowid; END";
                Execute(conn, "CREATE TRIGGER " + Quote(table + "_rv_i") + " AFTER INSERT ON " + Quote(table) + body);
                Execute(conn, "CREATE TRIGGER " + Quote(table + "_rv_u") + " AFTER UPDATE ON " + Quote(table)
                    + " WHEN NEW." + Quote(column) + " IS OLD." + Quote(column) + body);
            }
        }

        private static string ReadResource(string name)
        {
            using (var stream = typeof(Schema).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                    throw new InvalidOperationException("ErpDb: the embedded " + name + " is missing.");
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private static void Execute(SqliteConnection conn, string sql)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (SqliteException ex)
                {
                    throw new ErpDbException("ErpDb: creating the schema failed: " + ex.Message + Environment.NewLine + sql, ex);
                }
            }
        }

        private static long Scalar(SqliteConnection conn, string sql)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }
    }
}
