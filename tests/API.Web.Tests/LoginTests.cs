/*
 * Checks the login endpoint against a seeded database. UserTest hashes passwords the way the
 * stored BSUSER rows expect, seeds one user and posts login requests. LoginTests uses these
 * helpers to check both the returned user context and the refusals. Each test calls SeedUser
 * before logging in, because every case here relies on user U01 and the MAIN price names being
 * present.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// Tests that need a user who can log in
    /// </summary>
    public abstract class UserTest : JobTest
    {
        /// <summary>BSUSER.PASSWORD as GEncypt.Encrypt stores it: MD5 hex, upper case, of the upper-cased password</summary>
        protected static string Digest(string password)
        {
            // Upper-casing before hashing makes the digest ignore case, so 'abc123' and 'ABC123'
            // give the same 32 hex characters (16 MD5 bytes, two digits each); the last assertions
            // of the refusal test rely on this.
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(password.ToUpper())).Select(b => b.ToString("X2")));
        }

        /// <summary>A user U01 of shop 001 with password abc123, restricted to his own regions and groups</summary>
        protected void SeedUser()
        {
            // The password goes in as parameter @0, so the row holds the digest rather than the
            // plain text; the MAIN row supplies the price names that the context test expects in
            // UserPrice.
            Sql(@"INSERT INTO BSUSER (USERID,NAME,PASSWORD,XTMR,QDDM,FZXX,BYZD3,QYSD,PPSD,CKSD,RKSD,TJCKSD,KHSD,GHSSD,FZXXSD)
                  VALUES ('U01','张三',@0,'0','001','F1','0','0','1','1','1','1','1','1','0');
                  INSERT INTO MAIN (ID,SPJMC1,SPJMC4) VALUES (0,'进价','零售价');", Digest("abc123"));
        }

        protected static JObject Login(string user, string password)
        {
            // Every request sends a fixed version with the user code and the plain password, so
            // hashing is left to the endpoint.
            return Post("api/LoginApi/VerifyLogin", new { usercode = user, password = password, version = "1.0.0" });
        }
    }

    /// <summary>
    /// Log in and load the user's context
    /// </summary>
    public class LoginTests : UserTest
    {
        [Fact]
        public void Right_password_gives_the_users_context()
        {
            SeedUser();
            // Of the three YUANGONG rows, only Y1 (NULL second column, shop 001) is expected back;
            // Y2 differs in that column and Y3 in its shop.
            Sql(@"INSERT INTO USERQY VALUES ('Q1','U01');
                  INSERT INTO FZXX (FZDM,FZMC) VALUES ('F1','一组'),('F2','二组'); INSERT INTO USERFZ VALUES ('F1','U01');
                  INSERT INTO YUANGONG VALUES ('Y1',NULL,'001','王五'),('Y2','1','001','停用'),('Y3','0','002','别店');
                  INSERT INTO BSUSER_GROUP VALUES ('G1','U01');
                  INSERT INTO BSGROUP_QX2 VALUES ('1','G1','29','1001'),('2','G1','1','1000000'),('3','G1','2','11000'),('3','G1','7','00001');
                  INSERT INTO PrineNex_HomePageConfig VALUES ('U01',2);");
            var answer = Login("U01", "abc123");
            Assert.Equal("success", (string)answer["RetType"]);
            var ac = answer["Data"];
            Assert.Equal("张三", (string)ac["UserName"]);
            Assert.Equal(new[] { "Y1" }, ac["YuanGong"].Select(y => (string)y["YGDM"]));
            Assert.Equal(0, (int)ac["UserParams"]["AllAreas"]);
            Assert.Equal("Q1", (string)ac["UserAreas"][0]["QYDM"]);
            Assert.Equal(JTokenType.Null, ac["UserStocks"].Type);
            Assert.Equal(new[] { "F1" }, ac["FZXX"].Select(f => (string)f["FZDM"]));
            Assert.Equal(new[] { "进价", "零售价" }, ac["UserPrice"].Where(p => (int)p["Enable"] == 1).Select(p => (string)p["Name"]));
            Assert.Equal(new[] { "010163", "010223" }, ac["Functions"].Select(f => (string)f["FuncCode"]));
            var price = ac["SysSetting"]["PricePrivilege"];
            Assert.Equal(new[] { 1, 1, 1 }, new[] { "BrowseForDSEND", "EditForDSEND", "EditMoneyForDSEND" }.Select(k => (int)price[k]));
            Assert.Equal(2, (int)ac["SysSetting"]["HomePageIndex"]);
            Assert.EndsWith("/SQLite/SQLiteDB.db", (string)ac["SysSetting"]["SQLiteUrl"]);
            Assert.Equal(1, (int)ac["ParamSetting"]["ID"]);
        }

        [Fact]
        public void Unknown_stopped_and_wrong_password_are_refused()
        {
            SeedUser();
            // U02 is marked stopped in BYZD3, and U03 has a NULL password, which the last
            // assertion expects to accept an empty password.
            Sql("INSERT INTO BSUSER (USERID,PASSWORD,BYZD3) VALUES ('U02',@0,'1'), ('U03',NULL,'0')", Digest("x"));
            Assert.Equal("对不起,用户输入错误", (string)Login("NOPE", "abc123")["Msg"]);
            Assert.Equal("对不起,用户[U02]已停用", (string)Login("U02", "x")["Msg"]);
            // A wrong password must set RetType to error, not only return a message.
            var wrong = Login("U01", "abc124");
            Assert.Equal("error", (string)wrong["RetType"]);
            Assert.Equal("对不起,密码输入错误", (string)wrong["Msg"]);
            Assert.Equal("success", (string)Login("U01", "ABC123")["RetType"]);
            Assert.Equal("success", (string)Login("U03", "")["RetType"]);
        }
    }
}
