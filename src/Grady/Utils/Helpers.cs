using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using Grady.Data;
using Newtonsoft.Json.Linq;

namespace Grady.Utils
{
    /// <summary>
    /// 验证
    /// </summary>
    public static class ValidateHelper
    {
        /// <summary>
        /// 是否为空: null, DBNull or empty text
        /// </summary>
        public static bool IsNull(object value)
        {
            if (value == null || value is DBNull)
                return true;
            var token = value as JValue;
            if (token != null)
                return IsNull(token.Value);
            return value is string && ((string)value).Length == 0;
        }

        /// <summary>
        /// 是否为数字
        /// </summary>
        public static bool IsNumber(string value)
        {
            decimal d;
            return decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }
    }

    /// <summary>
    /// 遍历
    /// </summary>
    public static class EachHelper
    {
        /// <summary>
        /// 遍历对象属性: the members of a dynamic row or JSON object, else the CLR properties
        /// </summary>
        public static void EachObjectProperty(object obj, Action<int, string, object> handle)
        {
            if (obj == null)
                return;
            int i = 0;
            var dict = obj as IDictionary<string, object>;
            var json = obj as JObject;
            if (dict != null)
                foreach (var pair in dict.ToList())
                    handle(i++, pair.Key, pair.Value);
            else if (json != null)
                foreach (var property in json.Properties().ToList())
                    handle(i++, property.Name, property.Value);
            else
                foreach (var property in obj.GetType().GetProperties())
                    handle(i++, property.Name, property.GetValue(obj, null));
        }
    }

    /// <summary>
    /// 当前请求的地址
    /// </summary>
    public static class ZHttp
    {
        /// <summary>
        /// 主机
        /// </summary>
        public static string Host
        {
            get { return HttpContext.Current.Request.Url.Host; }
        }

        /// <summary>
        /// 端口
        /// </summary>
        public static int Port
        {
            get { return HttpContext.Current.Request.Url.Port; }
        }

        /// <summary>
        /// 站点根地址, ending with /
        /// </summary>
        public static string RootFullPath
        {
            get
            {
                var request = HttpContext.Current.Request;
                return request.Url.GetLeftPart(UriPartial.Authority) + request.ApplicationPath.TrimEnd('/') + "/";
            }
        }
    }

    /// <summary>
    /// 数据库工具
    /// </summary>
    public static class ExecuteSql
    {
        /// <summary>
        /// 测试连接: true when the ERP database opens
        /// </summary>
        public static bool TestConnect()
        {
            return DbContext.TestConnect();
        }
    }

    /// <summary>
    /// 日志: lines on the host's standard error
    /// </summary>
    public static class LogUtil
    {
        /// <summary>
        /// 调试
        /// </summary>
        public static void Debug(string message)
        {
            Write("DEBUG", message);
        }

        /// <summary>
        /// 错误
        /// </summary>
        public static void Error(Exception ex)
        {
            Write("ERROR", ex.ToString());
        }

        private static void Write(string level, string message)
        {
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2}", DateTime.Now, level, message);
        }
    }
}
