// WxPay: a stand-in for the WeChat Pay (微信支付) types of the in-house framework's Grady.Pay, for development and tests;
// not part of the product. It is compiled into the web app (API.Web.csproj), since WxPayController imports Grady.Pay.
// A billing service, so a plain stand-in: BuildRequest checks the native-pay order and builds the prepay answer
// (prepay_id, code_url) from it; OrderQuery answers every order unpaid (trade_state NOTPAY) except the transactions that
// a test's own call has marked paid: the test sets the web application domain's data "WxPay.Paid" (comma-separated
// transaction ids; no setting or start can). Nothing is sent anywhere and there are no merchant settings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Grady.Pay
{
    /// <summary>
    /// 微信支付数据: the fields of a request or answer, as WeChat Pay's XML
    /// </summary>
    public class WxPayData
    {
        private readonly SortedDictionary<string, object> values = new SortedDictionary<string, object>();

        public void SetValue(string key, object value)
        {
            values[key] = value;
        }

        /// <summary>
        /// The field's value, null when it is not set
        /// </summary>
        public object GetValue(string key)
        {
            object value;
            values.TryGetValue(key, out value);
            return value;
        }

        public bool IsSet(string key)
        {
            return GetValue(key) != null;
        }

        /// <summary>
        /// &lt;xml&gt;&lt;key&gt;&lt;![CDATA[value]]&gt;&lt;/key&gt;…&lt;/xml&gt;; numbers without CDATA
        /// </summary>
        public string ToXml()
        {
            var xml = new StringBuilder("<xml>");
            foreach (var pair in values.Where(p => p.Value != null))
            {
                string text = pair.Value is int || pair.Value is long ? pair.Value.ToString() : "<![CDATA[" + pair.Value + "]]>";
                xml.Append("<").Append(pair.Key).Append(">").Append(text).Append("</").Append(pair.Key).Append(">");
            }
            return xml.Append("</xml>").ToString();
        }

        /// <summary>
        /// Reads the fields of a WeChat Pay XML message; WxPayException when it is empty or not XML
        /// </summary>
        public void FromXml(string xml)
        {
            if (string.IsNullOrEmpty(xml))
                throw new WxPayException("将空的xml串转换为WxPayData不合法!");
            var doc = new XmlDocument { XmlResolver = null };
            try
            {
                doc.LoadXml(xml);
            }
            catch (XmlException ex)
            {
                throw new WxPayException("xml格式错误: " + ex.Message);
            }
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                if (node is XmlElement)
                    values[node.Name] = node.InnerText;
        }
    }

    public class WxPayException : Exception
    {
        public WxPayException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// 日志: lines on the host's standard error
    /// </summary>
    public static class Log
    {
        public static void Info(string type, string msg)
        {
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} INFO {1} {2}", DateTime.Now, type, msg);
        }

        public static void Error(string type, string msg)
        {
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} ERROR {1} {2}", DateTime.Now, type, msg);
        }
    }

    /// <summary>
    /// 订单: a native-pay (扫码支付) order; OrderMoney in fen
    /// </summary>
    public class VirtualOrder
    {
        public string OutTradeID { get; set; }
        public string OrderDesc { get; set; }
        public string OrderMoney { get; set; }
        public string DeviceInfo { get; set; }
        public string ProductId { get; set; }
        public string SpbillCreateIp { get; set; }
        public string NotifyUrl { get; set; }
        public string Attach { get; set; }
    }

    /// <summary>
    /// 统一下单
    /// </summary>
    public class WxPayService
    {
        /// <summary>
        /// Places the native-pay order: return_code FAIL and return_msg for an order that WeChat Pay would refuse,
        /// else return_code and result_code SUCCESS with prepay_id and the code_url that the QR code carries
        /// </summary>
        public WxPayData BuildRequest(VirtualOrder order)
        {
            var answer = new WxPayData();
            var required = new Dictionary<string, string>
            {
                {"out_trade_no", order.OutTradeID}, {"body", order.OrderDesc}, {"total_fee", order.OrderMoney},
                {"spbill_create_ip", order.SpbillCreateIp}, {"notify_url", order.NotifyUrl}, {"product_id", order.ProductId}
            };
            string missing = required.Where(p => string.IsNullOrEmpty(p.Value)).Select(p => p.Key).FirstOrDefault();
            long fee;
            if (missing == null && (!long.TryParse(order.OrderMoney, out fee) || fee <= 0))
                missing = "total_fee";
            if (missing != null)
            {
                answer.SetValue("return_code", "FAIL");
                answer.SetValue("return_msg", "参数错误: " + missing);
                return answer;
            }
            string hash;
            using (var md5 = MD5.Create())
                hash = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(order.OutTradeID + "|" + order.OrderMoney)).Select(b => b.ToString("x2")));
            // The answer carries no nonce_str or sign, unlike WeChat Pay's unified order answers,
            // which carry both.
            answer.SetValue("return_code", "SUCCESS");
            answer.SetValue("return_msg", "OK");
            answer.SetValue("result_code", "SUCCESS");
            answer.SetValue("trade_type", "NATIVE");
            answer.SetValue("device_info", order.DeviceInfo);
            answer.SetValue("prepay_id", "wx" + DateTime.Now.ToString("yyyyMMddHHmmss") + hash.Substring(0, 18));
            answer.SetValue("code_url", "weixin://wxpay/bizpayurl?pr=" + hash.Substring(0, 8));
            return answer;
        }
    }

    /// <summary>
    /// 微信支付接口
    /// </summary>
    public static class WxPayApi
    {
        /// <summary>
        /// 查询订单 by transaction_id or out_trade_no: trade_state SUCCESS for a transaction that a test marked paid, else NOTPAY
        /// </summary>
        public static WxPayData OrderQuery(WxPayData inputObj, int timeOut)
        {
            string key = inputObj.IsSet("transaction_id") ? "transaction_id" : "out_trade_no";
            if (!inputObj.IsSet(key))
                throw new WxPayException("订单查询接口中，out_trade_no、transaction_id至少填一个！");
            string id = inputObj.GetValue(key).ToString();
            // An id that was never ordered also gets NOTPAY here, unlike WeChat Pay, which answers
            // an unknown order with result_code FAIL and err_code ORDERNOTEXIST.
            bool paid = ((AppDomain.CurrentDomain.GetData("WxPay.Paid") as string) ?? "").Split(',').Contains(id);
            var answer = new WxPayData();
            answer.SetValue("return_code", "SUCCESS");
            answer.SetValue("return_msg", "OK");
            answer.SetValue("result_code", "SUCCESS");
            answer.SetValue(key, id);
            answer.SetValue("trade_state", paid ? "SUCCESS" : "NOTPAY");
            answer.SetValue("trade_state_desc", paid ? "支付成功" : "订单未支付");
            return answer;
        }
    }
}
