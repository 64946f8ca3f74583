/*
 * Checks the offline SQLite copy of the base data. Login hands out its URL, the file is deleted,
 * and a call to SQLiteApi/Get answers that the copy is being built. The test then polls the URL
 * until the file can be downloaded, saves it next to the test database and queries goods, colours,
 * pictures and customers from it in one expression.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Mono.Data.Sqlite;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// The offline SQLite database of the base data, built in the background, downloaded from the URL that login hands out
    /// </summary>
    public class OfflineDatabaseTests : UserTest
    {
        [Fact]
        public async Task File_appears_at_the_login_url_with_the_base_data()
        {
            SeedUser();
            Sql(@"INSERT INTO GUIGE1 (GGDM, GGMC) VALUES ('01','红');
                  INSERT INTO SHANGPIN (SPDM, SPMC, BZSJ) VALUES ('SP1','衬衫',99.5);
                  INSERT INTO SPGG1 (SPDM, GGDM) VALUES ('SP1','01');
                  INSERT INTO SPTPK (SPDM, NAME) VALUES ('SP1','a'), ('SP1','b');
                  INSERT INTO KEHU (KHDM, KHMC) VALUES ('K01','客户一');");
            // The URL has to be read before the old file is deleted; otherwise a stale copy could
            // be served and the test would not wait for a new build.
            string url = (string)Login("U01", "abc123")["Data"]["SysSetting"]["SQLiteUrl"];
            File.Delete(Path.Combine(RepoRoot, "src", "API.Web", "SQLite", "SQLiteDB.db"));

            // An immediate answer of "正在生成" shows the build runs in the background rather than
            // inside the request.
            Assert.Equal("正在生成", (string)Get("api/SQLiteApi/Get")["Msg"]);
            // Named after the per-test database so parallel leftovers cannot clash, and deleted in
            // the finally block.
            string file = DbFile + ".offline";
            using (var client = new HttpClient())
            {
                var watch = Stopwatch.StartNew();
                HttpResponseMessage response;
                // Polls every 200 ms for up to 30 seconds. After the time is up the last response
                // is still read, so a missing file surfaces as a failed query rather than a hang.
                while (!(response = await client.GetAsync(url)).IsSuccessStatusCode && watch.Elapsed < TimeSpan.FromSeconds(30))
                    await Task.Delay(200);
                File.WriteAllBytes(file, await response.Content.ReadAsByteArrayAsync());
            }
            try
            {
                using (var conn = new SqliteConnection("Data Source=" + file))
                {
                    conn.Open();
                    var cmd = conn.CreateCommand();
                    // Concatenating every checked value into one string lets a single scalar
                    // assertion cover goods, colour, picture, customer and the count of stamped
                    // colour rows.
                    cmd.CommandText = @"SELECT S.SPMC || ' ' || S.BZSJ || ' ' || S.PIC || ' ' || C.GG1MC || ' ' || (SELECT KHMC FROM KeHu)
                                        || ' ' || (SELECT COUNT(*) FROM GuiGe1 WHERE LastTimeStamp > 0) FROM ShangPin S JOIN SPGG1 C ON C.SPDM = S.SPDM";
                    // SP1 has pictures a and b, yet the offline row carries b.jpg; BZSJ keeps its
                    // fraction, 99.5.
                    Assert.Equal("衬衫 99.5 b.jpg 红 客户一 1", cmd.ExecuteScalar());
                }
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
