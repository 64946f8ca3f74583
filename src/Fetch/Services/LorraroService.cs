/*
 * Builds a signed Authorization value for requests to an external API. A caller first turns its
 * parameters into an encoded query string with CreateQueryString. It then passes that string and a
 * timestamp to CreateAuthorization, which hashes the query with SHA-1, signs the timestamp and
 * hash with HMAC-SHA1 under SecretKey, and wraps the result with AccessKey in Base64. Both keys
 * come from LorraroConfig.xml, which is reread on every lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Grady.Core;
using Grady.Utils;
using System.Security.Policy;
using System.IO;
using Newtonsoft.Json;
using System.Xml;
using System.Text;
using System.Security.Cryptography;

namespace API.Web.Models
{
    public class LorraroService : ServiceBase<LORRARO>
    {
        #region 创建加密串

        /// <summary>
        /// 生成加密串
        /// </summary>
        /// <param name="timestamp">时间</param>
        /// <param name="canonicalQueryString">请求内容</param>
        /// <returns></returns>
        public string CreateAuthorization(string timestamp, string canonicalQueryString)
        {
            //加密请求内容
            string sha1Str = Sha1(canonicalQueryString);
            //串联时间和加密串
            string signStr = timestamp + "\n" + sha1Str;
            //添加密钥
            var signature = HexEncode(HmacSha1(signStr, GetInfoFromXML("SecretKey")));

            // The signed string is the timestamp, a newline, then the lowercase hex SHA-1 of the
            // query. Its HMAC is hex-encoded and formatted as HMAC-SHA1 accessKey:signature.
            var signInfo = "HMAC-SHA1 " + GetInfoFromXML("AccessKey") + ":" + signature;

            // Encoding.Default is the machine's ANSI code page on .NET Framework and UTF-8 on .NET
            // Core, while the hashes above use UTF-8.
            var strSignInfo = Convert.ToBase64String(Encoding.Default.GetBytes(signInfo));
            return strSignInfo;
        }

        /// <summary>
        /// 获取配置(xml)
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetInfoFromXML(string key)
        {
            string xmlPath = AppDomain.CurrentDomain.BaseDirectory + "Config/LorraroConfig.xml";
            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            xml.Load(xmlPath);
            XmlNode root = xml.SelectSingleNode("LorraroConfig"); //找到Config
            string resultInfo = root.SelectSingleNode(key).InnerText;
            return resultInfo;
        }

        /// <summary>
        /// 请求相同后的拼接URL
        /// </summary>
        /// <returns></returns>
        public String CreateQueryString(Dictionary<string, string> param)
        {
            // Pairs are joined in the dictionary's enumeration order with no sorting, and each key
            // and value is RFC 3986 encoded. For example, a=1 and b=x y give a=1&b=x%20y.
            StringBuilder queryStr = new StringBuilder();
            foreach (KeyValuePair<string, string> item in param)
            {
                if (queryStr.Length != 0)
                {
                    queryStr.Append("&");
                }

                queryStr.Append(EncodeRFC3986(item.Key)).Append("=").Append(EncodeRFC3986(item.Value));

            }
            return queryStr.ToString();
        }

        /// <summary>
        /// RFC3986编码
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private static string EncodeRFC3986(string str)
        {
            string result;
            try
            {
                // EscapeDataString can leave ! ' ( ) * unescaped, so they are percent-encoded
                // explicitly. A null value throws, and the error is rethrown as a plain Exception
                // with the original message.
                result = Uri.EscapeDataString(str).Replace("!", "%21").Replace("'", "%27").Replace("(", "%28").Replace(")", "%29").Replace("*", "%2A");
            }
            catch (Exception ex)
            {
                result = str;
                throw new Exception("URL编码出错：" + ex.Message);
            }
            return result;
        }

        /// <summary>   
        /// 签名算法，使用HMACSHA1算法   
        /// </summary>   
        /// <param name="sigStr">要加密的内容</param>  
        /// <param name="secret">加密内容使用的密钥</param>   
        /// <returns></returns>   
        private byte[] HmacSha1(String sigStr, String secret)
        {
            byte[] keyByte = UTF8Encoding.UTF8.GetBytes(secret);
            byte[] dataBytes = UTF8Encoding.UTF8.GetBytes(sigStr);
            HMACSHA1 hmac = new HMACSHA1(keyByte);
            byte[] computeHash = hmac.ComputeHash(dataBytes);
            return computeHash;
        }

        /// <summary>   
        /// 将数组转换为十六进制字符串，用于读取字符   
        /// </summary>   
        /// <param name="data"></param>  
        /// <returns></returns>   
        private static string HexEncode(byte[] data)
        {
            char[] HEX = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'a', 'b', 'c', 'd', 'e', 'f' };
            int N = data.Length;
            // Each byte yields two lowercase hex characters, high nibble first, so 0xAB gives a
            // then b and the output is twice the input length.
            char[] oct = new char[N * 2];
            for (int i = 0, n = 0; i < N; i++)
            {
                // Masking with 240 keeps the high nibble, and the shift by 4 then turns 0xA0 into
                // 10, which indexes a.
                oct[n++] = HEX[RightMove(240 & data[i], 4)];
                oct[n++] = HEX[15 & data[i]];
            }
            return new string(oct);
        }

        /// <summary>   
        /// 右移运算符,,，采用了>>>运算符，即无符号右移的方式   
        /// </summary>   
        /// <param name="value"></param>  
        /// <param name="pos"></param>  
        /// <returns></returns>   
        public static int RightMove(int value, int pos)
        {
            // Emulates an unsigned right shift: the first shift and the mask clear the sign bit,
            // then the remaining bits shift normally. RightMove(-16, 4) gives 0x0FFFFFFF, and a
            // pos of 0 returns the value unchanged.
            if (pos != 0)
            {
                int mask = 0x7fffffff;
                value >>= 1;
                value &= mask;
                value >>= pos - 1;
            }
            return value;
        }

        /// <summary>   
        /// SHA1加密   
        /// </summary>   
        /// <param name="str"></param>  
        /// <returns></returns>   
        private static string Sha1(String str)
        {
            Byte[] inputBytes = UTF8Encoding.UTF8.GetBytes(str);
            Byte[] hash = System.Security.Cryptography.SHA1.Create().ComputeHash(inputBytes);
            StringBuilder sb = new StringBuilder();
            foreach (Byte b in hash)
            {
                // Lowercase two-digit hex, the same format HexEncode produces for the signature.
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
        #endregion
    }

    /// <summary>
    /// Empty model that only serves as the type argument for ServiceBase.
    /// </summary>
    public class LORRARO : ModelBase
    {
    }
}
