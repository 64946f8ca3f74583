/*
 * Saves app parameters, the function list and UI captions through their Edit endpoints, then reads
 * them back through Get, through login, or straight from the test database. The checks show that a
 * save replaces the stored rows for its scope. A save that fails or has nothing to save leaves the
 * earlier rows untouched.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// App parameters, function list and UI captions
    /// </summary>
    public class ParamSettingTests : UserTest
    {
        /// <summary>
        /// Reads the first column of every row of a query as strings, opening its own connection on
        /// the test's database; Value in the base class returns only the first row.
        /// </summary>
        private List<string> Column(string sql)
        {
            var values = new List<string>();
            using (var conn = ErpDb.ErpDbFactory.Instance.CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + DbFile;
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    using (var reader = cmd.ExecuteReader())
                        while (reader.Read())
                            values.Add(reader.GetValue(0).ToString());
                }
            }
            return values;
        }

        [Fact]
        public void Saved_parameters_and_captions_are_read_back_by_get_and_login()
        {
            SeedUser();
            // Only the posted fields are set here; ID 1 is the row login later returns as
            // ParamSetting.
            var saved = Post("api/ParamSettingApi/Edit", new { form = new { ID = 1, UseOffLineSQLite = 1, VerifyPersonMobile = "13800000000" } });
            Assert.Equal("保存成功", (string)saved["Msg"]);
            var setting = Get("api/ParamSettingApi/Get")["Data"];
            Assert.Equal(1, (int)setting["UseOffLineSQLite"]);
            Assert.Equal("13800000000", (string)setting["VerifyPersonMobile"]);

            // Seeds an old PFXHD caption and one for another table, so the next save can show that
            // only its own table is replaced.
            Sql("INSERT INTO PrineNex_UIConfigure VALUES ('PFXHD','BZ','旧',1), ('SPJHD','BZ','备注',1)");
            var list = new[] { new { TableName = "PFXHD", NameKey = "BYZD1", CaptionName = "款式", IsVisible = 0 } };
            Assert.Equal("success", (string)Post("api/UIConfigureApi/Edit", new { tablename = "PFXHD", list })["RetType"]);
            var ac = Login("U01", "abc123")["Data"];
            Assert.Equal(1, (int)ac["ParamSetting"]["UseOffLineSQLite"]);
            // PFXHD.BZ=旧 is gone and the posted BYZD1 row took its place, even though that row has
            // IsVisible 0; SPJHD.BZ is untouched. The values are sorted because the order of the
            // rows is not asserted.
            Assert.Equal(new[] { "PFXHD.BYZD1=款式", "SPJHD.BZ=备注" },
                ac["UIConfigure"].Select(u => u["TableName"] + "." + u["NameKey"] + "=" + u["CaptionName"]).OrderBy(s => s));
        }

        [Fact]
        public void Function_list_is_replaced_and_a_failed_caption_save_keeps_the_old_rows()
        {
            Post("api/ParamSettingApi/EditFunction", new { list = new { inserted = new[] { new { FuncCode = "010163" }, new { FuncCode = "010164" } } } });
            // The second save leaves only 010222, so EditFunction replaces the whole list instead
            // of appending.
            var saved = Post("api/ParamSettingApi/EditFunction", new { list = new { inserted = new[] { new { FuncCode = "010222" } } } });
            Assert.Equal("success", (string)saved["RetType"]);
            Assert.Equal(new[] { "010222" }, Column("SELECT FuncCode FROM PrineNex_Function"));
            var repeated = Post("api/ParamSettingApi/EditFunction", new { list = new { inserted = new[] { new { FuncCode = "010163" }, new { FuncCode = "010163" } } } });
            Assert.Equal("error", (string)repeated["RetType"]);
            Assert.Equal(new[] { "010222" }, Column("SELECT FuncCode FROM PrineNex_Function"));

            Sql("INSERT INTO PrineNex_UIConfigure VALUES ('PFXHD','BZ','备注',1)");
            // A save with no list answers warning and keeps the existing caption row.
            var failed = Post("api/UIConfigureApi/Edit", new { tablename = "PFXHD" });
            Assert.Equal("warning", (string)failed["RetType"]);
            Assert.Equal(new[] { "备注" }, Column("SELECT CaptionName FROM PrineNex_UIConfigure"));
        }
    }
}
