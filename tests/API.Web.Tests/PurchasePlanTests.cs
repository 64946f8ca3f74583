/*
 * Seeds a purchase plan for buyer Y01 with two attribute rows and creates two purchase orders, one
 * inside the plan's window and one after it. It then checks that the plan report and the
 * per-attribute analysis count only the order inside the window, and that another buyer gets
 * nothing.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// A buyer's purchase plan (PrineNex_PurchasePlan, by the goods attribute GHSX) against the open purchase orders
    /// made by the buyer from 2016-10-30 to 2016-12-30 (JORDER / JORDERMX)
    /// </summary>
    public class PurchasePlanTests : BillTest
    {
        [Fact]
        public void The_plan_is_set_against_the_buyers_orders()
        {
            SeedMasterRows();
            Sql(@"UPDATE SHANGPIN SET FJSX1 = 'F1';
                  INSERT INTO PrineNex_PurchasePlan (DJBH, YGDM, GHSX, SKU, SKC, GoodsCount, SL, JE) VALUES ('P1','Y01','FJSX1',10,4,2,30,1500);
                  INSERT INTO PrineNex_PurchasePlanDetails (DJBH, SXDM, SXMC, GoodsCount, SKC, SL, JE) VALUES ('P1','F1','基本款',1,2,20,1000),('P1','F2','时尚款',1,2,10,500);");
            // Only the 2016-11-15 order falls inside the window. The 2017-01-05 one must add
            // nothing to the reality columns.
            foreach (var day in new[] { "2016-11-15", "2017-01-05" })
            {
                var order = JObject.FromObject(NewBill(0));
                order["form"]["RQ"] = day;
                Ok(Post("api/JORDERApi/Edit", order));
            }

            var plan = Ok(Get("api/ReportApi/GetPurchasePlan?usercode=Y01"));
            // Each row holds the plan, the reality and the completion. For example, 15 of 30
            // pieces is 50%, and 1 of 4 SKC is 25%.
            Assert.Equal("SKC 4 1 25%|GoodsCount 2 1 50%|SL 30 15 50%|JE 1500 750 50%", string.Join("|", plan.Select(r => r["Name"] + " " + r["Plan"] + " " + r["Reality"] + " " + r["Complete"])));
            var analyze = Ok(Get("api/ReportApi/GetPurchasePlanAnalyze?usercode=Y01"));
            Assert.Equal("F1 15 750|F2 0 0", string.Join("|", analyze.Select(r => r["SXDM"] + " " + r["SL_Reality"] + " " + r["JE_Reality"])));
            Assert.Empty(Ok(Get("api/ReportApi/GetPurchasePlan?usercode=Y02")));
        }
    }
}
