/*
 * Compares a user's latest purchase plan with the totals from that user's orders. GetLatest picks
 * the plan, and both public methods stop early when there is none. GetRealityDetails groups order
 * lines by the SHANGPIN column named in the plan's GHSX. GetPurchasePlan folds those groups into
 * four plan, actual and percent rows. GetPurchasePlanAnalyze instead copies each group's actuals
 * onto the matching per-group plan row.
 */
using Grady.Core;
using Grady.Data;
using Grady.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace API.Web.Models
{
    public class PurchasePlanService : ServiceBase<PurchasePlan>
    {
        public List<object> GetPurchasePlan(RequestWrapper request)
        {
            List<object> data = new List<object>();
            PurchasePlan head = this.GetLatest(request["UserCode"]);
            if (head == null)
                return data;
            var reality = this.GetRealityDetails(head, request["UserCode"]);
            // Complete is real×100/plan, rounded, with a "%" sign. For plan 40 and real 30 that is
            // 75, giving "75%". Math.Round on decimal rounds halves to even, so real 25 gives
            // 62.5, which becomes "62%". A plan of 0 gives "0%" instead of dividing by zero.
            Func<string, string, decimal, decimal, object> item = (name, label, plan, real) => new { Name = name, Label = label, Plan = plan, Reality = real, Complete = (plan == 0 ? 0 : Math.Round(real * 100 / plan)) + "%" };
            // Sum over an empty reality list yields 0, so an unusable GHSX shows every actual as
            // 0.
            data.Add(item("SKC", "计划款色数", head.SKC, reality.Sum(f => f.SKC_Reality)));
            data.Add(item("GoodsCount", "计划款数", head.GoodsCount, reality.Sum(f => f.GoodsCount_Reality)));
            data.Add(item("SL", "计划数量", head.SL, reality.Sum(f => f.SL_Reality)));
            data.Add(item("JE", "计划金额", head.JE, reality.Sum(f => f.JE_Reality)));

            return data;
        }

        public object GetPurchasePlanAnalyze(RequestWrapper request)
        {
            PurchasePlan head = this.GetLatest(request["UserCode"]);
            if (head == null)
                return null;
            var data = this.GetPurchasePlanDetails(head);
            var realityData = this.GetRealityDetails(head, request["UserCode"]);
            foreach (var row in data)
            {
                // Plan rows with no matching group keep the 0 actuals set by the SQL. Groups with
                // no plan row are dropped.
                var matched = realityData.Where(f => f.SXDM.Equals(row.SXDM)).FirstOrDefault();
                if (matched != null)
                {
                    row.SKU_Reality = matched.SKU_Reality;
                    row.SKC_Reality = matched.SKC_Reality;
                    row.GoodsCount_Reality = matched.GoodsCount_Reality;
                    row.SL_Reality = matched.SL_Reality;
                    row.JE_Reality = matched.JE_Reality;
                }
            }
            return data;
        }

        private List<PurchasePlanAnalyze> GetPurchasePlanDetails(PurchasePlan purchasePlan)
        {
            // The literal zeros create the Reality columns, so unmatched rows still carry a value.
            string sql = @"select SXDM,SXMC,
                                SKC AS SKC_Plan,0 AS SKC_Reality,
                                GoodsCount AS GoodsCount_Plan,0 AS GoodsCount_Reality,
                                SL AS SL_Plan,0 AS SL_Reality,
                                JE AS JE_Plan,0 AS JE_Reality from PrineNex_PurchasePlanDetails where DJBH = @0 Order By SXDM";
            List<PurchasePlanAnalyze> data = db.Sql(sql, purchasePlan.DJBH).QueryMany<PurchasePlanAnalyze>();
            return data;
        }

        private List<PurchasePlanAnalyze> GetRealityDetails(PurchasePlan purchasePlan,string userCode)
        {
            // GHSX is spliced into the SQL as a column name, which cannot be a parameter. The
            // regex allows only letters, digits and underscores; anything else returns no rows.
            if (string.IsNullOrEmpty(purchasePlan.GHSX) || !Regex.IsMatch(purchasePlan.GHSX, @"^[A-Za-z0-9_]+$"))
                return new List<PurchasePlanAnalyze>();
            // ISNULL keeps orders whose SP is null or '0'. SKC counts distinct SPDM+GG1DM strings,
            // and BETWEEN includes both dates.
            string sql = @"SELECT SHANGPIN.{0} AS SXDM,COUNT(DISTINCT B.SPDM + B.GG1DM) AS SKC_Reality,COUNT(DISTINCT B.SPDM) AS GoodsCount_Reality, SUM(B.SL) AS SL_Reality,SUM(B.JE) AS JE_Reality FROM dbo.JORDER A 
                        INNER JOIN dbo.JORDERMX B ON A.DJBH = B.DJBH  
                        INNER JOIN dbo.SHANGPIN ON B.SPDM = dbo.SHANGPIN.SPDM
                        WHERE ISNULL(A.SP,'0') = '0' and (A.RQ BETWEEN @0 AND @1) and A.YGDM = @2 
                        GROUP BY SHANGPIN.{0}";
            // string.Format fills both {0} placeholders with the same column name.
            sql = string.Format(sql,purchasePlan.GHSX);
            // A fixed date range is passed as @0 and @1, and the user code as @2.
            List<PurchasePlanAnalyze> data = db.Sql(sql, "2016-10-30", "2016-12-30", userCode).QueryMany<PurchasePlanAnalyze>();
            return data;
        }

        private PurchasePlan GetLatest(string userCode)
        {
            // "Latest" means the highest DJBH by the database's ordering of that column. YGDM is
            // not selected, so it stays null on the result.
            string sql = "SELECT TOP 1 DJBH,GHSX,SKU,SKC,GoodsCount,SL,JE FROM dbo.PrineNex_PurchasePlan WHERE YGDM = @0 ORDER BY DJBH DESC";
            PurchasePlan data = db.Sql(sql, userCode).QuerySingle<PurchasePlan>();
            return data;
        }
    }

    /// <summary>
    /// Holds the plan header's targets, which GetPurchasePlan compares against the order totals.
    /// </summary>
    public class PurchasePlan : ModelBase
    {
        public string DJBH { get; set; }
        public string GHSX { get; set; }
        public string YGDM { get; set; }
        public decimal SKU { get; set; }
        public decimal SKC { get; set; }
        public decimal GoodsCount { get; set; }
        public decimal SL { get; set; }
        public decimal JE { get; set; }
    }
}
