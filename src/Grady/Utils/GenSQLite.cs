/*
 * Builds a standalone SQLite copy of ERP base tables on a pool thread and swaps it into the served
 * folder only once it is complete. Tables lists each target table with its select list and FROM
 * clause. Build runs these queries in order through one DbContext, and Copy buffers each result,
 * creates a matching table with column types chosen by SqliteType, then inserts every row. All
 * tables are written into a temporary file under one SQLite transaction, and a static lock makes
 * concurrent requests build one after another.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using Grady.Data;
using Mono.Data.Sqlite;

namespace Grady.Utils
{
    /// <summary>
    /// 离线数据库: an SQLite file of the base data that the difference downloads serve, with the same columns
    /// (LastTimeStamp included, so that the client goes on with difference downloads from there). It is built from
    /// the ERP database in the background and served as a static file: ~/SQLite/{name}.db.
    /// </summary>
    public static class GenSQLite
    {
        /// <summary>
        /// The file's name
        /// </summary>
        public const string DBName = "SQLiteDB";

        /// <summary>
        /// GetUrl builds download links from this same folder name, so the two stay in step.
        /// </summary>
        private const string Folder = "SQLite";
        /// <summary>
        /// Exposes the row-version column LastChanged as a number named LastTimeStamp, the column
        /// from which the client resumes difference downloads.
        /// </summary>
        private const string Stamp = "CAST(LastChanged AS bigint) AS LastTimeStamp";
        /// <summary>
        /// Held for the whole build, so two queued builds never write the temporary file at once.
        /// </summary>
        private static readonly object building = new object();

        /// <summary>
        /// The tables of the file: name, select list, from (as the difference downloads select them)
        /// </summary>
        private static IEnumerable<string[]> Tables()
        {
            // Each entry is { SQLite table name, select list, FROM clause }; the select aliases
            // become the SQLite column names, and ISNULL turns NULLs into default text before
            // copying.
            yield return new[] { "GuiGe1", "GGDM,GGMC,ISNULL(COLOR,'') AS COLOR,ISNULL(RGB,'') AS RGB,ISNULL(BYZD1,'') AS BYZD1," + Stamp, "GuiGe1" };
            yield return new[] { "Group1", "GPDM,GPMC," + Stamp, "Group1" };
            yield return new[] { "GPGG1", "GPDM,GGDM", "GPGG1" };
            yield return new[] { "GuiGe2", "GGDM,GGMC,GGWZ1,GGWZ2,ISNULL(TYBJ,0) AS TYBJ," + Stamp, "GuiGe2" };
            yield return new[] { "Group2", "GPDM,GPMC," + Stamp, "Group2" };
            yield return new[] { "GPGG2", "GPDM,GGDM", "GPGG2" };
            yield return new[] { "DanWei", "DWDM,DWMC," + Stamp, "DanWei" };
            yield return new[] { "CangKu", "CKDM,CKMC,ZJF,XZDM,QDDM,YGDM,JGSD,ZK,isnull(TZSY, '0') as TZSY," + Stamp, "CangKu" };
            yield return new[] { "CKKW", "A.CKDM,A.KWDM,B.CKMC,C.KWMC", "CKKW A INNER JOIN CANGKU B ON A.CKDM = B.CKDM INNER JOIN KUWEI C ON A.KWDM = C.KWDM" };
            yield return new[] { "QuDao", "QDDM,QDMC,QYDM,Isnull(DH2,'') AS DH2,Isnull(BYZD1,'0') AS QDXZ,Isnull(SJQD,'') AS SJQD," + Stamp, "QuDao" };
            yield return new[] { "QuYu", "QYDM,QYMC,XTMR," + Stamp, "QuYu" };
            yield return new[] { "PINPAI", "PPDM,PPMC,XTMR,Isnull(FZXX,'') AS FZXX," + Stamp, "PINPAI" };
            yield return new[] { "DALEI", "DLDM,DLMC,XTMR," + Stamp, "DALEI" };
            yield return new[] { "JIJIE", "JJDM,JJMC,XTMR," + Stamp, "JIJIE" };
            for (int i = 1; i <= 16; i++)
                yield return new[] { "FJSX" + i, "SXDM,SXMC,XTMR," + Stamp, "FJSX" + i };
            // PIC is the newest image name (highest ID) plus .jpg, or NULL when the product has
            // none; the left join keeps products that have no SHANGPIN_A row, with GHSDM NULL.
            yield return new[] { "ShangPin", @"A.SPDM,A.SPMC,A.ZJF,A.DWMC,A.BYZD3,A.BYZD4,A.BYZD5,A.BYZD8,A.FJSX1,A.FJSX2,A.FJSX3,A.FJSX4,A.FJSX5,A.FJSX6,A.FJSX7,A.FJSX8,
                A.FJSX9,A.FJSX10,A.FJSX11,A.FJSX12,A.FJSX13,A.FJSX14,A.FJSX15,A.FJSX16,A.BZJJ,A.JJ1,A.JJ2,A.BZSJ,A.SJ1,A.SJ2,A.SJ3,A.SJ4,
                (SELECT TOP 1 (NAME + '.jpg') FROM SPTPK WHERE SPTPK.SPDM = A.SPDM ORDER BY ID DESC) AS PIC,A.SPTM,ISNULL(A.TZSY,'0') AS TZSY,
                CAST(A.LastChanged AS BIGINT) AS LastTimeStamp,B.GHSDM AS GHSDM", "ShangPin A LEFT JOIN SHANGPIN_A B ON A.SPDM = B.SPDM" };
            yield return new[] { "SPGG1", "SPGG1.SPDM as SPDM,SPGG1.GGDM as GG1DM,GUIGE1.GGMC AS GG1MC", "SPGG1 INNER JOIN GUIGE1 ON SPGG1.GGDM=GUIGE1.GGDM" };
            yield return new[] { "SPGG2", "SPGG2.SPDM as SPDM,SPGG2.GGDM as GG2DM,GUIGE2.GGMC AS GG2MC,GUIGE2.GGWZ2", "SPGG2 INNER JOIN GUIGE2 ON SPGG2.GGDM=GUIGE2.GGDM" };
            yield return new[] { "GongHuoShang", "GHSDM,GHSMC,ZJF,XZDM,QYDM,QDDM,YGDM,JGSD,ZK,ISNULL(BYZD1,'0') AS BYZD1,ISNULL(TZSY,'0') AS TZSY,ISNULL(DH2,'0') AS AllBreeds," + Stamp, "GongHuoShang" };
            yield return new[] { "GHSPP", "GHSDM,PPDM," + Stamp, "GHSPP" };
            yield return new[] { "KeHu", @"A.KHDM,A.KHMC,A.ZJF,A.XZDM,A.QYDM,A.QDDM,A.CKDM,A.YGDM,A.JGSD,A.ZK,Isnull(B.BYZD6,'') AS MRFHCK,
                IsNull(A.BYZD1,'') AS BYZD1,IsNull(A.BYZD4,'') AS BYZD4,Isnull(A.BYZD6,'0') AS MWCLFS,Isnull(A.BYZD16,'0') AS MWCLJD,
                Isnull(A.SJ,'') AS SJ,Isnull(A.DH1,'') AS DH1,Isnull(A.DZ,'') AS DZ,Isnull(A.TZSY,'0') as TZSY,
                CAST(A.LastChanged AS bigint) AS LastTimeStamp", "KeHu A Left Join KHATTACH B ON B.KHDM = A.KHDM" };
        }

        /// <summary>
        /// 生成: starts building the file in the background and returns at once; the finished file replaces the old one
        /// </summary>
        public static void ToSQLiteDB()
        {
            string path = Path.Combine(HttpRuntime.AppDomainAppPath, Folder, DBName + ".db");
            ThreadPool.QueueUserWorkItem(state =>
            {
                // Waits for any build already running; the caller has already returned and errors
                // are only logged, so a failed build leaves the previous file in place.
                lock (building)
                {
                    try
                    {
                        Build(path);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Error(ex);
                    }
                }
            });
        }

        /// <summary>
        /// 下载地址 of the file with this name
        /// </summary>
        public static string GetUrl(string name)
        {
            return ZHttp.RootFullPath + Folder + "/" + name + ".db";
        }

        private static void Build(string path)
        {
            // A temporary file left over from a failed build is removed, so the SQLite connection
            // starts on an empty database.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            File.Delete(tmp);
            // On a pool thread HttpContext.Current is null, so this context is not registered for
            // EndRequest and the using disposes it; each Run opens and closes its own ERP
            // connection.
            using (var db = new DbContext())
            using (var conn = new SqliteConnection("Data Source=" + tmp))
            {
                conn.Open();
                // All tables are committed together; an exception before Commit means the
                // temporary file is never swapped in.
                using (var tx = conn.BeginTransaction())
                {
                    foreach (var table in Tables())
                        Copy(db, string.Format("SELECT {0} FROM {1}", table[1], table[2]), conn, table[0]);
                    tx.Commit();
                }
            }
            // Replaces the served file without a backup; on the first build there is nothing to
            // replace, so the file is moved instead.
            if (File.Exists(path))
                File.Replace(tmp, path, null);
            else
                File.Move(tmp, path);
        }

        /// <summary>
        /// Copies the rows of an ERP query into a new table of the file
        /// </summary>
        private static void Copy(DbContext db, string sql, SqliteConnection conn, string table)
        {
            // Filled inside Run and read after it returns, when the ERP connection has already
            // been closed.
            var names = new List<string>();
            var types = new List<string>();
            var rows = new List<object[]>();
            // No parameters are needed because the SQL is fixed text from Tables; the 0 exists
            // only to satisfy Run's result type.
            db.Run(sql, new DbParameterValue[0], CommandType.Text, cmd =>
            {
                using (var reader = cmd.ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        names.Add(reader.GetName(i));
                        types.Add(reader.GetDataTypeName(i));
                    }
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
                return 0;
            });
            // When the declared type is empty, the column's first non-null value decides it; an
            // empty type leaves a trailing space that Trim removes, giving an untyped column.
            var columns = names.Select((name, i) => (Quote(name) + " " + SqliteType(types[i], rows.Select(r => r[i]).FirstOrDefault(v => v != null && !(v is DBNull)))).Trim());
            Execute(conn, "CREATE TABLE " + Quote(table) + " (" + string.Join(", ", columns) + ")");
            using (var cmd = conn.CreateCommand())
            {
                // Placeholders @p0, @p1 … follow the SELECT's column order, so no column names are
                // listed.
                cmd.CommandText = "INSERT INTO " + Quote(table) + " VALUES (" + string.Join(",", names.Select((n, i) => "@p" + i)) + ")";
                foreach (var row in rows)
                {
                    // The command is reused for every row, so the previous row's parameters are
                    // cleared; decimals are passed as double, matching the REAL type given to
                    // decimal columns.
                    cmd.Parameters.Clear();
                    for (int i = 0; i < row.Length; i++)
                        cmd.Parameters.Add(new SqliteParameter("@p" + i, row[i] is decimal ? (object)Convert.ToDouble(row[i]) : row[i]));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The column's type: from the type the database declares, else from its first value, else none
        /// </summary>
        private static string SqliteType(string declared, object value)
        {
            // Uses the sample value's CLR type name when the database reports none (Int32 becomes
            // int32), then matches by substring: bigint gives INTEGER, decimal gives REAL,
            // nvarchar or datetime gives TEXT.
            declared = (string.IsNullOrEmpty(declared) && value != null ? value.GetType().Name : declared ?? string.Empty).ToLowerInvariant();
            if (new[] { "int", "bit", "bool" }.Any(declared.Contains))
                return "INTEGER";
            if (new[] { "real", "float", "single", "double", "decimal", "numeric", "money" }.Any(declared.Contains))
                return "REAL";
            // With neither a declared type nor a non-null value, the column gets no type.
            return declared.Length > 0 ? "TEXT" : string.Empty;
        }

        private static string Quote(string name)
        {
            // Embedded double quotes are doubled, so a"b becomes "a""b".
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private static void Execute(SqliteConnection conn, string sql)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
