/*
 * Starts the SMS gateway server from the configuration file in each test and asks the API to send
 * a code. It reads what reached the gateway, then checks codes through VerifyCode. The first test
 * follows a good send and check. The second covers an empty mobile, a malformed mobile, a wrong
 * code, a wrong mobile and a code older than the allowed time.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// An SMS verification code sent through the gateway (its stand-in, on the url of Config/SmsConfig.xml) and checked
    /// </summary>
    public class SmsCodeTests : JobTest
    {
        /// <summary>
        /// Path of the configuration file under the API project, from which the gateway server is
        /// started.
        /// </summary>
        private static readonly string Config = Path.Combine(RepoRoot, "src", "API.Web", "Config", "SmsConfig.xml");
        /// <summary>
        /// Every send shares these user fields and appends the mobile last. An empty suffix
        /// therefore exercises the missing-mobile case.
        /// </summary>
        private const string GetCode = "api/SmsSendApi/GetCode?usercode=U01&username=zs&khmc=一店&ygmc=张三&mobile=";

        /// <summary>
        /// Returns only the Msg text of the verify response for user U01.
        /// </summary>
        private static string Verify(string mobile, string code)
        {
            return (string)Post("api/SmsSendApi/VerifyCode", new { usercode = "U01", mobile, code })["Msg"];
        }

        [Fact]
        public void A_sent_code_is_stored_and_accepted_in_time()
        {
            using (var gateway = SmsGateway.Server.Start(Config))
            {
                Assert.Equal("验证码发送成功", (string)Get(GetCode + "13800138000")["Msg"]);
                var message = gateway.Messages.Single();
                Assert.Equal("13800138000", message.Mobile);
                Assert.Equal("张三", message.Params[0]);
                // The second message parameter carries the four-digit code, and the first carries
                // the clerk's name.
                Assert.Matches("^[0-9]{4}$", message.Params[1]);
                Assert.Equal("验证成功", Verify("13800138000", message.Params[1]));
            }
        }

        [Fact]
        public void A_refused_send_stores_nothing_and_a_wrong_or_late_code_is_refused()
        {
            using (var gateway = SmsGateway.Server.Start(Config))
            {
                Assert.Equal("对不起,手机不能为空", (string)Get(GetCode)["Msg"]);
                Assert.Equal("验证码发送失败", (string)Get(GetCode + "12345")["Msg"]);
                Assert.Empty(gateway.Messages);
                // Deleting from the code table must affect zero rows, which shows that neither
                // refused send stored a code.
                Assert.Equal(0, Sql("DELETE FROM PrineNex_SmsVerificationCode"));

                Get(GetCode + "13800138000");
                string code = gateway.Messages.Single().Params[1];
                // Picks a wrong code that can never equal the sent one: 1111 when the sent code is
                // 0000, otherwise 0000.
                Assert.Equal("对不起,验证码不存在", Verify("13800138000", code == "0000" ? "1111" : "0000"));
                Assert.Equal("对不起,验证码不存在", Verify("13900139000", code));
                // Moving SendDate six minutes back makes the stored code too old to be accepted.
                Sql("UPDATE PrineNex_SmsVerificationCode SET SendDate = @0", DateTime.Now.AddMinutes(-6).ToString("yyyy-MM-dd HH:mm:ss"));
                Assert.Equal("对不起,验证码已过期", Verify("13800138000", code));
            }
        }
    }
}
