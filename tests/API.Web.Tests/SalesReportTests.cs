/*
 * Posts one audited delivery of 10 S and 5 M with a ZRJE of 20, and one audited return of 2 S, for
 * the seeded customer. It then checks that each wholesale report carries the return as negative
 * figures netted against the delivery.
 */
using System.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// Wholesale reports over the delivery and return bills (VW_PFXHMX) by line, goods, customer, salesman and size
    /// </summary>
    public class SalesReportTests : BillTest
    {
        [Fact]
        public void The_reports_net_the_returns_against_the_deliveries()
        {
            SeedCustomer();
            AuditedSale(0, Date, 10, 5, zrje: 20);
            AuditedSale(1, Date, 2, 0);
            string keys = "?qddm=000&allareas=1&allcustomers=1&stocksbrowseanalyse=1&usercode=admin&rq=" + Date;

            var lines = Ok(Get("api/PFReportApi/GetByDetails" + keys));
            // Deliveries are kind 8 and returns kind 9. Sorting the joined strings makes the check
            // independent of row order.
            Assert.Equal(new[] { "8 15 750", "9 -2 -100" }, lines["rows"].Select(r => r["DJLX"] + " " + r["SL"] + " " + r["JE"]).OrderBy(r => r));
            Assert.Equal(650m, (decimal)lines["summary"]["JE"]);
            var goods = Ok(Get("api/PFReportApi/GetSummaryByGoods" + keys + "&ckj=BZJJ"))["rows"].Single();
            // The net is 13 = 15 − 2 pieces and 650 = 750 − 100. At 50 a piece, CKJE equals JE
            // here.
            Assert.Equal(new[] { 13m, 650m, 50m, 650m, 50m }, new[] { "SL", "JE", "CKJ", "CKJE", "DJ" }.Select(k => (decimal)goods[k]));
            var customer = Ok(Get("api/PFReportApi/GetSummaryByCustomer" + keys))["rows"].Single();
            // The customer row keeps the delivery side (15/750) and the return side (2/100) beside
            // their net of 13/650.
            Assert.Equal(new[] { 15m, 750m, 2m, 100m, 13m, 650m, 20m }, new[] { "FHSL", "FHJE", "THSL", "THJE", "SL", "JE", "ZRJE" }.Select(k => (decimal)customer[k]));
            var clerk = Ok(Get("api/PFReportApi/GetSummaryBySalesMan" + keys))["rows"].Single();
            Assert.Equal("张三 100 650", clerk["YGMC"] + " " + clerk["THJE"] + " " + clerk["JE"]);
            var sizes = Ok(Get("api/PFReportApi/GetSummaryByExtend" + keys))["rows"].Single();
            // The size columns hold S as 10 − 2 = 8 and M as 5.
            Assert.Equal(new[] { 8m, 5m, 1300m }, new[] { "Col_1", "Col_2", "CKJE" }.Select(k => (decimal)sizes[k]));

            Refused(Get("api/PFReportApi/GetSummaryByCustomer?qddm=000"), "对不起,缺少参数allareas");
            // With allcustomers=0, the same line query returns no rows for admin.
            Assert.Empty(Ok(Get("api/PFReportApi/GetByDetails" + keys.Replace("allcustomers=1", "allcustomers=0")))["rows"]);
        }
    }
}
