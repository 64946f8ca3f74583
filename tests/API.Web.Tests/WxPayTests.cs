/*
 * Exercises WeChat Pay QR payment through the app's endpoints. DoPay asks for a QR payment of a
 * bill, Notify posts the payment-result callback as XML, and TransactionOf reads the transaction
 * id stored for an order number. The first test follows one payment from its QR code through an
 * unpaid and then a paid callback, toggling the paid state through the program's AppDomain data.
 * The second test checks that bad requests and bad callbacks leave no order behind.
 */
using System;
using System.Drawing;
using System.IO;
using System.Web;
using Newtonsoft.Json.Linq;
using Xunit;
using ZXing;

namespace API.Web.Tests
{
    /// <summary>
    /// A bill paid by WeChat Pay QR code (the Grady.Pay stand-in answers unpaid until the test marks the transaction paid)
    /// </summary>
    public class WxPayTests : JobTest
    {
        private static JObject DoPay(string payer, decimal ysje)
        {
            // The token sent is a 40-character string.
            return Post("WxPay/DoPay", new { billname = "XHSKD", payer, ysje, ckdm = "C01", token = new string('t', 40) });
        }

        private static string Notify(string outTradeNo, string transactionId)
        {
            // transaction_id is left out when null, so the callback's check for a missing id can
            // be reached.
            return PostText("WxPay/ResultNotify", "<xml><return_code>SUCCESS</return_code><out_trade_no>" + outTradeNo +
                "</out_trade_no>" + (transactionId == null ? "" : "<transaction_id>" + transactionId + "</transaction_id>") + "</xml>");
        }

        private static string TransactionOf(string outTradeNo)
        {
            return (string)Get("api/WxPayApi/GetByOutTradeID?outtradeid=" + outTradeNo)["Data"];
        }

        [Fact]
        public void A_QR_payment_is_recorded_and_finished_only_once_paid()
        {
            var answer = DoPay("一店", 12.34m);
            Assert.Equal("success", (string)answer["RetType"]);
            string outTradeNo = (string)answer["Data"]["out_trade_no"];
            // The first order of the day is numbered with today's date followed by 0001.
            Assert.Matches("^" + DateTime.Now.ToString("yyyyMMdd") + "0001$", outTradeNo);
            string qrPath = ((string)answer["Data"]["qrcode_url"]).TrimStart('/');
            // The QR image URL carries the payment link in its data query value.
            string codeUrl = HttpUtility.ParseQueryString(qrPath.Split('?')[1])["data"];
            Assert.StartsWith("weixin://wxpay/bizpayurl?pr=", codeUrl);
            // Decodes the served PNG with ZXing to show that it encodes exactly that link.
            using (var png = new Bitmap(new MemoryStream(GetBytes(qrPath))))
                Assert.Equal(codeUrl, new BarcodeReader().Decode(png).Text);

            // Before the transaction is marked paid, the callback's order query fails and no
            // transaction id is stored.
            Assert.Contains("订单查询失败", Notify(outTradeNo, "4200000001"));
            Assert.Null(TransactionOf(outTradeNo));
            // Setting WxPay.Paid in the program's AppDomain makes the order query report this
            // transaction as paid. The finally block clears it so later tests see unpaid again.
            AppDomainOfProgram.SetData("WxPay.Paid", "4200000001");
            try
            {
                Assert.Contains("<return_code><![CDATA[SUCCESS]]>", Notify(outTradeNo, "4200000001"));
            }
            finally
            {
                AppDomainOfProgram.SetData("WxPay.Paid", null);
            }
            // The transaction id is stored only after the successful callback.
            Assert.Equal("4200000001", TransactionOf(outTradeNo));
        }

        [Fact]
        public void An_incomplete_or_refused_payment_records_nothing()
        {
            // An empty payer is refused as a missing parameter.
            Assert.Equal("对不起,缺少参数payer", (string)DoPay("", 1)["Msg"]);
            // A zero amount is refused with an error that names total_fee.
            var refused = DoPay("一店", 0);
            Assert.Equal("error", (string)refused["RetType"]);
            Assert.Contains("total_fee", (string)refused["Msg"]);
            // Sql returns the number of rows deleted, so zero shows that neither refused request
            // stored a pay order.
            Assert.Equal(0, Sql("DELETE FROM PrineNex_PayOrder"));
            // A callback without transaction_id is rejected.
            Assert.Contains("支付结果中微信订单号不存在", Notify("x", null));
            // A body that is not XML is answered with FAIL.
            Assert.Contains("FAIL", PostText("WxPay/ResultNotify", "not xml"));
        }
    }
}
