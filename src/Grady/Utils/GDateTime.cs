using System;
using System.Globalization;

namespace Grady.Utils
{
    /// <summary>
    /// 日期时间 as the text the SQL and the clients use
    /// </summary>
    public static class GDateTime
    {
        /// <summary>
        /// 今天 (yyyy-MM-dd)
        /// </summary>
        public static string GetDate()
        {
            return GetDate(0);
        }

        /// <summary>
        /// 今天加天数 (yyyy-MM-dd)
        /// </summary>
        public static string GetDate(int addDays)
        {
            return DateTime.Today.AddDays(addDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 现在 (yyyy-MM-dd HH:mm:ss)
        /// </summary>
        public static string GetDateTime()
        {
            return GetDateTime("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// 现在, in the given format
        /// </summary>
        public static string GetDateTime(string format)
        {
            return DateTime.Now.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 相差分钟: whole minutes from the given time until now, plus addMinutes
        /// </summary>
        public static int StrDateDiffMinutes(string dateTime, int addMinutes)
        {
            var from = DateTime.Parse(dateTime, CultureInfo.InvariantCulture);
            return (int)(DateTime.Now - from).TotalMinutes + addMinutes;
        }
    }
}
