/*
 * Builds a paged report of SKJE amounts grouped by date, customer and FSMC, with one extra amount
 * column per active YHZH account of the requested qddm. GetSKLSZ loads the base query from
 * settings XML, fetches the accounts, and swaps the ,SKCOL placeholder for a generated SUM column
 * per account. It then adds optional limits by the user's areas and customers, and requests a
 * summary row whose per-account totals reuse the same YHZH_n aliases.
 */
using System.Collections.Generic;
using System.Web;
using System.Linq;
using Grady.Core;
using Grady.Data;
using Grady.Utils;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Text;

namespace API.Web.Models
{
    public class SKLSZService : ServiceBase<SKLSZ>
    {
        public object GetSKLSZ(RequestWrapper request)
        {
            string settings = @"<settings defaultOrderBy='XHSKD.RQ,XHSKD.DM1'>
                            <select>
                                 XHSKD.RQ,XHSKD.DM1 AS KHDM,KEHU.KHMC,SFKFS.FSMC,SKCOL,SUM(XHSKDSKMX.SKJE) AS SKJE 
                            </select>
                            <from>
                                XHSKD WITH (NOLOCK)
                                INNER JOIN XHSKDSKMX WITH (NOLOCK) ON XHSKD.DJBH=XHSKDSKMX.DJBH 
                                INNER JOIN YHZH ON XHSKDSKMX.SKZH=YHZH.ZHDM 
                                INNER JOIN KEHU ON KEHU.KHDM=XHSKD.DM1 
                                INNER JOIN SFKFS ON SFKFS.FSDM=XHSKD.DM2 
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true' >
                                <field name='KEHU.qddm' cp='equal'></field>
                                <field name='XHSKD.dm1' cp='equal' variable='khdm'></field>
                                <field name='XHSKD.rq' cp='daterange'></field>
                            </where>
                        </settings>";

            request.LoadSettingXmlString(settings);
            ParamQuery pq = request.ToParamQuery();

            //获取有效银行账户
           
            var yhzhList = GetYHZH(request);

            var sql = GenSql(yhzhList);
            // The placeholder is replaced together with its leading comma because each generated
            // fragment starts with one. With no accounts, the placeholder simply disappears.
            pq.GetData().Select = pq.GetData().Select.Replace(",SKCOL", sql);

            // Single quotes are doubled so the user code stays inside the SQL string literals
            // built below.
            var userCode = (request["usercode"] ?? "").Replace("'", "''");
            // An allareas or allcustomers value of 0 limits rows to the areas or customers linked
            // to this user. Any other value, or none, adds no limit.
            if (!ValidateHelper.IsNull(request["allareas"]) && request["allareas"] == "0")
            {
                pq.AndWhere("", "", cp => string.Format("Exists(select top 1 1 from UserAreas where UserAreas.vUserCode='{0}' and UserAreas.QYDM=KEHU.QYDM)", userCode));
            }
            if (!ValidateHelper.IsNull(request["allcustomers"]) && request["allcustomers"] == "0")
            {
                pq.AndWhere("", "", cp => string.Format("Exists(select top 1 1 from UserCustomers where UserCustomers.vUserCode='{0}' and UserCustomers.KHDM=KEHU.KHDM)", userCode));
            }

            // Every non-aggregated selected column is listed here so the SUM columns group
            // correctly.
            pq.GroupBy("XHSKD.RQ,XHSKD.DM1,KEHU.KHMC,SFKFS.FSMC");

            //合计列
            var sumSql = GenSumSql(yhzhList);
            // isnull makes each total 0 rather than NULL when nothing matches.
            var sumCol = "isnull(sum(SKJE),0) as SKJE" + sumSql;

            pq.Summary(sumCol);

            var result = base.GetDynamicListWithPaging(pq);
            return result;
        }

        /// <summary>
        /// 获取有效银行账户
        /// </summary> 
        /// <param name="request"></param>
        /// <returns></returns>
        private List<YHZH> GetYHZH(RequestWrapper request)
        {
            // Selects the active accounts (QYBZ 1) of the requested qddm, ordered by ZHDM so the
            // column numbering is stable between calls.
            var pq = ParamQuery.Instance()
                 .Select("ZHDM,ZHMC")
                 .AndWhere("QDDM", request["qddm"])
                 .AndWhere("QYBZ", "1")
                 .OrderBy("ZHDM");

            var yhsrv = new YHZHService();
            var yhzhList = yhsrv.GetModelList(pq);
            return yhzhList;
        }


        /// <summary>
        /// 有效银行账户
        /// </summary>
        /// <param name="yhzhList"></param>
        /// <returns></returns>
        private string GenSql(List<YHZH> yhzhList)
        {
            StringBuilder sb = new StringBuilder();
            var i = 1;
            foreach (var yhzh in yhzhList)
            {
                // Column names use a running index, not the account code. Accounts A01 then A02
                // produce [YHZH_1] and [YHZH_2], each summing SKJE only for rows whose SKZH equals
                // that code.
                sb.AppendFormat(",SUM(CASE XHSKDSKMX.SKZH WHEN '{0}' THEN XHSKDSKMX.SKJE END) AS [YHZH_{1}]", (yhzh.ZHDM ?? "").Replace("'", "''"), i);
                i++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// 合计列
        /// </summary>
        /// <param name="yhzhList"></param>
        /// <returns></returns>
        private string GenSumSql(List<YHZH> yhzhList)
        {
            StringBuilder sb = new StringBuilder();
            var i = 1;
            foreach (var yhzh in yhzhList)
            {
                // Numbering follows the same list order as GenSql, so each summary alias matches a
                // select alias.
                sb.AppendFormat(",isnull(sum(YHZH_{0}),0) as [YHZH_{0}]", i);
                i++;
            }
            return sb.ToString();
        }
    }

    public class SKLSZ : ModelBase
    {
    }

    

}
