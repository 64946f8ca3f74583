// ErpDb: a stand-in for the ERP's SQL Server database, for development and tests, not part of the product.
// Creates the schema on the first open of an empty database file, in one transaction:
//   1. schema.sql (embedded): the ERP tables and views that the app uses, and the rowversion counter;
//   2. PrineNex.sql from the DataDirectory folder, when it exists: the app's own tables, SQL Server DDL that goes
//      through the T-SQL rewriter statement by statement (separated by ';' or by lines 'GO');
//   3. for every table with a LastChanged column, the two triggers that emulate SQL
//      Server's rowversion: each insert and each update takes the next value of one database-wide counter;
//   4. for every table with an MXBH column (the _SK / _FY lines, XHJSDMP …, an IDENTITY on SQL Server), a trigger
//      that gives a row inserted without MXBH the table's largest MXBH + 1.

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
                    CreateIdentityTriggers(conn);
                }
                tx.Commit();
            }
            lock (gate)
                ready.Add(path);
        }

        private static void CreateRowVersionTriggers(SqliteConnection conn)
        {
            foreach (string table in TablesWith(conn, "LastChanged"))
            {
                string body = " BEGIN UPDATE _rowversion SET v = v + 1; UPDATE " + Quote(table)
                    + " SET LastChanged = (SELECT v FROM _rowversion) WHERE rowid = NEW.rowid; END";
                Execute(conn, "CREATE TRIGGER " + Quote(table + "_rv_i") + " AFTER INSERT ON " + Quote(table) + body);
                // An update that sets LastChanged itself keeps the value it wrote, whereas SQL
                // Server refuses any write to a rowversion column.
                Execute(conn, "CREATE TRIGGER " + Quote(table + "_rv_u") + " AFTER UPDATE ON " + Quote(table)
                    + " WHEN NEW.LastChanged IS OLD.LastChanged" + body);
            }
        }

        private static void CreateIdentityTriggers(SqliteConnection conn)
        {
            // A row inserted without MXBH gets the current largest + 1, so numbers freed by
            // deleting the top row are used again, which a SQL Server IDENTITY does not do.
            foreach (string table in TablesWith(conn, "MXBH"))
                Execute(conn, "CREATE TRIGGER " + Quote(table + "_mxbh") + " AFTER INSERT ON " + Quote(table) + " WHEN NEW.MXBH IS NULL BEGIN UPDATE "
                    + Quote(table) + " SET MXBH = (SELECT IFNULL(MAX(MXBH), 0) + 1 FROM " + Quote(table) + ") WHERE rowid = NEW.rowid; END");
        }

        private static List<string> TablesWith(SqliteConnection conn, string column)
        {
            var tables = new List<string>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT m.name FROM sqlite_master m, pragma_table_info(m.name) c WHERE m.type = 'table' AND c.name = @column COLLATE NOCASE ORDER BY m.name";
                cmd.Parameters.Add(new SqliteParameter("@column", column));
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        tables.Add(reader.GetString(0));
            }
            return tables;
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
