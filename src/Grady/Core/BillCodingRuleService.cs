using System;
using Grady.Data;

namespace Grady.Core
{
    /// <summary>
    /// 单据编码规则: the serial part of a new bill number. The caller puts its prefix (JA1, CA5 …) in front and refuses a
    /// number that its table already has.
    /// </summary>
    public class BillCodingRuleService
    {
        /// <summary>
        /// 新单号的流水部分: yyyyMMdd and a 4-digit running number, one more than the largest running number of today
        /// at the end of the table's DJBH values, whatever their prefix (0001 for the day's first bill)
        /// </summary>
        public string GetNewKey(string tableName)
        {
            string today = DateTime.Now.ToString("yyyyMMdd");
            var numbers = new DbContext().Sql(string.Format("SELECT DJBH FROM {0} WHERE DJBH LIKE @0", tableName), "%" + today + "____")
                .QueryMany<string>();
            int last = 0;
            foreach (string djbh in numbers)
            {
                int n;
                string number = djbh.Trim();
                if (int.TryParse(number.Substring(number.Length - 4), out n))
                    last = Math.Max(last, n);
            }
            return today + (last + 1).ToString("0000");
        }
    }
}
