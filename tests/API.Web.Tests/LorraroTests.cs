/*
 * Starts a local token service from the web app's LorraroConfig.xml and checks that GetSign
 * returns the one token that service issued. After the service's secret key changes, the signature
 * fails, the call answers with an error message, and no second token is issued.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// An access token from the LORRARO service (its stand-in, on HostUrl of Config/LorraroConfig.xml)
    /// </summary>
    public class LorraroTests : JobTest
    {
        [Fact]
        public void The_token_is_the_service_s_for_a_good_signature_and_a_refusal_is_the_code_s_error()
        {
            using (var service = LorraroServer.Server.Start(Path.Combine(RepoRoot, "src", "API.Web", "Config", "LorraroConfig.xml")))
            {
                var answer = Get("api/LORRAROApi/GetSign");
                Assert.Equal(service.Tokens.Single(), (string)answer["Data"]["token"]);

                // Changing the service's key while the app keeps its configured one makes the
                // signature check fail.
                service.SecretKey = "another secret";
                Assert.Equal("鉴权获取失败,请重新获取", (string)Get("api/LORRAROApi/GetSign")["Msg"]);
                Assert.Single(service.Tokens);
            }
        }
    }
}
