using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Grady.Utils
{
    /// <summary>
    /// 类型转换: null, empty text and DBNull give the default; what cannot be converted gives the default too
    /// </summary>
    public static class GConvert
    {
        /// <summary>
        /// 转换为 decimal
        /// </summary>
        public static decimal ToDecimal(object value)
        {
            return To<decimal>(value);
        }

        /// <summary>
        /// 转换为 decimal, rounded to the given decimals
        /// </summary>
        public static decimal ToDecimal(object value, int decimals)
        {
            return Math.Round(To<decimal>(value), decimals, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// 转换
        /// </summary>
        public static T To<T>(object value)
        {
            return To(value, default(T));
        }

        /// <summary>
        /// 转换, with the value to give when it cannot be converted
        /// </summary>
        public static T To<T>(object value, T defaultValue)
        {
            object result = ChangeType(value, typeof(T));
            return result == null ? defaultValue : (T)result;
        }

        /// <summary>
        /// Converts to the type; null when it cannot
        /// </summary>
        public static object ChangeType(object value, Type type)
        {
            var token = value as JValue;
            if (token != null)
                value = token.Value;
            if (value == null || value is DBNull)
                return null;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsInstanceOfType(value))
                return value;
            try
            {
                var text = value as string;
                if (text != null)
                {
                    text = text.Trim();
                    if (text.Length == 0)
                        return target == typeof(string) ? text : null;
                    if (target == typeof(DateTime))
                        return DateTime.Parse(text, CultureInfo.InvariantCulture);
                    if (target == typeof(bool))
                        return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
                    if (target.IsPrimitive || target == typeof(decimal))
                        return Convert.ChangeType(decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture), target, CultureInfo.InvariantCulture);
                }
                if (target == typeof(string))
                    return value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
                if (target.IsEnum)
                    return Enum.ToObject(target, Convert.ChangeType(value, Enum.GetUnderlyingType(target), CultureInfo.InvariantCulture));
                return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// 扩展方法
    /// </summary>
    public static class GExtensions
    {
        /// <summary>
        /// 是否为空: null or empty
        /// </summary>
        public static bool IsNull(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// 是否为空: null, DBNull or empty text
        /// </summary>
        public static bool IsNull(this object value)
        {
            return ValidateHelper.IsNull(value);
        }

        /// <summary>
        /// 转换
        /// </summary>
        public static T To<T>(this string value, T defaultValue = default(T))
        {
            return GConvert.To(value, defaultValue);
        }

        /// <summary>
        /// 转换
        /// </summary>
        public static T To<T>(this object value, T defaultValue = default(T))
        {
            return GConvert.To(value, defaultValue);
        }

        /// <summary>
        /// 转换为 decimal
        /// </summary>
        public static decimal ToDecimal(this decimal value)
        {
            return value;
        }

        /// <summary>
        /// 转换为 decimal
        /// </summary>
        public static decimal ToDecimal(this object value)
        {
            return GConvert.ToDecimal(value);
        }
    }
}
