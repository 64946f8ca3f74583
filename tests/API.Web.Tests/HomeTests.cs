/*
 * Checks that the landing page shows the loopback address the tests connect on, that the API test
 * page renders, and that Home/TestConnect succeeds on the per-test database.
 */
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// Landing page, API test page and the database check
    /// </summary>
    public class HomeTests : JobTest
    {
        [Fact]
        public void Pages_show_the_server_and_the_database_check_succeeds()
        {
            Assert.Contains("<span id=\"ip\">127.0.0.1</span>", GetText(""));
            Assert.Contains("接口测试", GetText("Home/ApiTest"));
            var answer = Get("Home/TestConnect");
            Assert.Equal("success", (string)answer["RetType"]);
        }

        [Fact]
        public void Database_check_reports_a_database_that_cannot_be_opened()
        {
            // The path's parent directory does not exist, so opening fails; Dispose in the base
            // class clears the variable after the test.
            System.Environment.SetEnvironmentVariable(ErpDb.ErpDbConnection.FileVariable, "/proc/no-such-dir/erp.db");
            var answer = Get("Home/TestConnect");
            Assert.Equal("error", (string)answer["RetType"]);
            Assert.Equal("ERP数据库配置错误", (string)answer["Msg"]);
        }
    }
}
