/*
 * Drives a QR-code payment flow: DoPay validates the JSON request, builds a virtual order with the
 * amount in cents, asks WxPayService for a prepay result, records the bill through
 * PayOrderService.StartPay, and returns an out-trade number plus a link to MakeQRCode, which
 * renders the returned code_url as a PNG. The gateway later posts the outcome to ResultNotify.
 * That action parses the XML body, queries the order again by transaction ID, and calls FinishPay
 * only when that query reports success. Each reply to the gateway is an XML document with
 * return_code and return_msg.
 */
using Grady.Core;
using Grady.Pay;
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.IO;
using API.Web.Models;
using System.Drawing;
using System.Drawing.Imaging;
using ThoughtWorks.QRCode.Codec;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Grady.Utils;

namespace API.Web.Controllers
{
    public class WxPayController : Controller
    {
        public JsonResult DoPay(JObject request)
        {
            // All required fields are checked as strings before the typed reads below, so a
            // missing value returns an error before any order number is taken.
            var checkResult = CheckArgumentForDoPay(request);
            if (!checkResult.Item1)
            {
                var ret = GenRet.Error(checkResult.Item2);
                return Json(ret, JsonRequestBehavior.DenyGet);
            }
            var service = new PayOrderService();
            // One out-trade number serves as both OutTradeID and ProductId, and it links the
            // StartPay record to the later FinishPay call from the notification.
            var outTradeID = service.GetOutTradeID();
            var billName = request.Value<string>("billname");
            var payer = request.Value<string>("payer");
            var ysje = request.Value<decimal>("ysje");
            // Converts yuan to a whole number of cents held as a string, e.g. ysje 12.34 gives
            // 1234.
            var money = Convert.ToString(GConvert.To<long>(ysje * 100));
            var ckdm = request.Value<string>("ckdm");

            // The gateway is told to post results to ResultNotify under this site's root, so that
            // action must stay reachable at WxPay/ResultNotify.
            string notifyUrl = ZHttp.RootFullPath + "WxPay/ResultNotify";
            string hostAddress = ZHttp.Host;
            if (hostAddress.Equals("localhost")) hostAddress = "127.0.0.1";
            string token = request.Value<string>("token");
            // Keeps at most the first 32 characters of the token; a 10-character token is used
            // whole.
            string deviceInfo = token.Substring(0, Math.Min(32, token.Length));
            var order = new VirtualOrder
            {
                OutTradeID = outTradeID,   
                OrderDesc = payer,
                OrderMoney = money,
                DeviceInfo = deviceInfo,
                ProductId = outTradeID,
                SpbillCreateIp = hostAddress,
                NotifyUrl = notifyUrl,
                Attach = ckdm
            };
            var svc = new WxPayService();
            var prepayData = svc.BuildRequest(order);
            var return_code = prepayData.GetValue("return_code");
            // A FAIL return_code means the prepay request was rejected; its return_msg goes back
            // to the caller and no order is started.
            if (return_code.Equals("FAIL"))
            {
                string return_msg = prepayData.GetValue("return_msg").ToString();
                var ret = GenRet.Error(return_msg);
                return Json(ret, JsonRequestBehavior.DenyGet);

            }
            else
            {
                var data = new PrineNex_PayOrder
                {
                    OutTradeID = outTradeID,
                    BillName = billName
                };
                // The bill is recorded only after a successful prepay, keyed by the out-trade
                // number.
                service.StartPay(data);

                string url = prepayData.GetValue("code_url").ToString();
                // The code_url is URL-encoded into the data query parameter that MakeQRCode reads
                // back.
                string qrCodeUrl = string.Format("/WxPay/MakeQRCode?data={0}", HttpUtility.UrlEncode(url));
                var temp = new { out_trade_no = outTradeID, qrcode_url = qrCodeUrl };
                var ret = GenRet.Success("测试成功", temp);
                return Json(ret, JsonRequestBehavior.AllowGet);

            }
        }

        public FileResult MakeQRCode()
        {
            // The query string value arrives already decoded, so this is the code_url built in
            // DoPay.
            string url = Request.QueryString["data"];
            QRCodeEncoder encoder = new QRCodeEncoder();
            // 编码模式
            encoder.QRCodeEncodeMode = QRCodeEncoder.ENCODE_MODE.BYTE;
            // 纠错率。信息无损度：L(7%)，M(15%)，Q(25%)，H(30%)。 纠错率越高，生成的图越大
            encoder.QRCodeErrorCorrect = QRCodeEncoder.ERROR_CORRECTION.M;
            // 版本。大概可以理解为那个二维码的网格数，版本大小：[1-40]，如果指定为0，会根据传入的内容自动计算最佳的版本
            encoder.QRCodeVersion = 0;
            // 生成的二维码图片像素大小，尺寸越大，生成的图片也越大
            encoder.QRCodeScale = 12;
            // 根据encoder指定的编码方式，将数据编码到一个二维符号矩阵中，并返回一个Bitmap图片

            Bitmap image = encoder.Encode(url, Encoding.Default);

            // The bitmap is written as PNG into memory, and its bytes are returned with an
            // image/png content type.
            MemoryStream stream = new MemoryStream();
            image.Save(stream, ImageFormat.Png);
            return File(stream.ToArray(), "image/png");

        }


        //支付回调处理
        public ActionResult ResultNotify()
        {
            Log.Info("ResultNotify", "ResultNotify");
            //接收从微信后台POST过来的数据
            WxPayData notifyData = GetNotifyData();
            //微信订单支付失败
            var return_code = notifyData.GetValue("return_code");
            // A FAIL result, including one built by GetNotifyData after a parse or sign error, is
            // sent back as the reply unchanged.
            if (return_code.Equals("FAIL"))
                return new ContentResult { Content = notifyData.ToXml() };
            return ProcessNotify(notifyData);
        }

        private ActionResult ProcessNotify(WxPayData notifyData)
        {

            // Without a transaction ID the order cannot be queried again, so the gateway gets a
            // FAIL reply.
            if (!notifyData.IsSet("transaction_id"))
            {

                WxPayData res = new WxPayData();
                res.SetValue("return_code", "FAIL");
                res.SetValue("return_msg", "支付结果中微信订单号不存在");
                Log.Error(this.GetType().ToString(), "The Pay result is error : " + res.ToXml());
                return new ContentResult { Content = res.ToXml() };


            }
            var transaction_id = notifyData.GetValue("transaction_id").ToString();
            // The order state is checked again with the gateway before FinishPay runs; if the
            // query fails, the stored order is left unchanged.
            if (!QueryOrder(transaction_id))
            {
                //查询订单失败
                WxPayData res = new WxPayData();
                res.SetValue("return_code", "FAIL");
                res.SetValue("return_msg", "订单查询失败");
                Log.Error(this.GetType().ToString(), "Order query failure : " + res.ToXml());
                return new ContentResult { Content = res.ToXml() };

            }

            WxPayData result = new WxPayData();
            result.SetValue("return_code", "SUCCESS");
            result.SetValue("return_msg", "OK");
            // FinishPay links the gateway transaction ID to the out-trade number created in DoPay.
            var data = new PrineNex_PayOrder
            {
                OutTradeID = notifyData.GetValue("out_trade_no").ToString(),
                TransactionID = transaction_id
            };
            var service = new PayOrderService();
            service.FinishPay(data);
            return new ContentResult { Content = result.ToXml() };

        }

        private WxPayData GetNotifyData()
        {
            //接收从微信后台POST过来的数据
            System.IO.Stream s = Request.InputStream;
            int count = 0;
            byte[] buffer = new byte[1024];
            StringBuilder builder = new StringBuilder();
            // Reads the whole request body in 1024-byte chunks and decodes each chunk as UTF-8.
            while ((count = s.Read(buffer, 0, 1024)) > 0)
            {
                builder.Append(Encoding.UTF8.GetString(buffer, 0, count));
            }
            s.Flush();
            s.Close();
            s.Dispose();
            WxPayData data = new WxPayData();

            // A WxPayException from FromXml becomes a FAIL result, so ResultNotify replies with it
            // and does not process the payment.
            try
            {
                data.FromXml(builder.ToString());
            }
            catch (WxPayException ex)
            {
                //若签名错误，则立即返回结果给微信支付后台
                data = new WxPayData();
                data.SetValue("return_code", "FAIL");
                data.SetValue("return_msg", ex.Message);
                Log.Error(this.GetType().ToString(), "Sign check error : " + data.ToXml());

            }

            return data;
        }

        //查询订单
        private bool QueryOrder(string transaction_id)
        {
            WxPayData req = new WxPayData();
            req.SetValue("transaction_id", transaction_id);
            WxPayData res = WxPayApi.OrderQuery(req, 6);
            // The payment counts as confirmed only when return_code, result_code and trade_state
            // all equal SUCCESS; any other value returns false.
            if ((res.GetValue("return_code")).ToString() == "SUCCESS" &&
                 (res.GetValue("result_code")).ToString() == "SUCCESS" && (res.GetValue("trade_state")).ToString() == "SUCCESS")
                return true;
            return false;
        }


        //参数验证
        private Tuple<bool, string> CheckArgumentForDoPay(JObject data)
        {
            string payer = data.Value<string>("payer");
            string ysje = data.Value<string>("ysje");
            string ckdm = data.Value<string>("ckdm");
            string token = data.Value<string>("token");
            string billname = data.Value<string>("billname");
            // Fields are checked in a fixed order and only the first missing one is reported; an
            // empty string counts as missing.
            if (string.IsNullOrEmpty(payer))
                return Tuple.Create(false, "对不起,缺少参数payer");
            if (string.IsNullOrEmpty(ysje))
                return Tuple.Create(false, "对不起,缺少参数ysje");
            if (string.IsNullOrEmpty(ckdm))
                return Tuple.Create(false, "对不起,缺少参数ckdm");
            if (string.IsNullOrEmpty(token))
                return Tuple.Create(false, "对不起,缺少参数token");
            if (string.IsNullOrEmpty(billname))
                return Tuple.Create(false, "对不起,缺少参数billname");

            return Tuple.Create(true, "");

        }
    }
}
