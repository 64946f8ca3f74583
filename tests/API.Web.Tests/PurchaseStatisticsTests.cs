/*
 * Posts one audited purchase receipt and one audited return. It grants admin area 01 and
 * statistics warehouse C01, then reads the line and by-goods statistics for admin and for a user
 * with no grants.
 */
using System.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// Purchase statistics by line and by goods (VW_SPJHMX), restricted to the user's areas and statistics warehouses
    /// </summary>
    public class PurchaseStatisticsTests : BillTest
    {
        [Fact]
        public void Statistics_by_line_and_by_goods_see_only_the_users_areas()
        {
            SeedMasterRows();
            AuditedPurchase(0, Date, 10, 5);                                         // receipt: 10 × S and 5 × M at 50
            AuditedPurchase(1, Date, 2, 0);                                          // return: 2 × S at 50
            Sql(@"INSERT INTO USERQY (USERID, QYDM) VALUES ('admin','01');
                  INSERT INTO USERTJCK (USERID, CKDM) VALUES ('admin','C01');");
            // The usercode is left open at the end of the keys, so the same string serves both
            // admin and the other user.
            string keys = "?qddm=000&rq=" + Date + "%E5%88%B0" + Date + "&ys=1&allareas=0&stocksbrowseanalyse=0&usercode=";

            var lines = Ok(Get("api/SPJHDApi/GetStatisticsDetails" + keys + "admin"));
            Assert.Equal(3, lines["rows"].Count());
            Assert.Equal("布料厂", (string)lines["rows"][0]["GHSMC"]);
            // The summary nets the return against the receipt: 750 − 100 = 650.
            Assert.Equal(650m, (decimal)lines["summary"]["JE"]);
            var goods = Ok(Get("api/SPJHDApi/GetSummaryByGoods" + keys + "admin&ckj=BZSJ"));
            var received = goods["rows"].Single(r => (string)r["DJLX"] == "1");
            // The received row holds 15 pieces for 750 at a unit price of 50. The CKJ column shows
            // 100 for the ckj=BZSJ price.
            Assert.Equal(new[] { 15m, 750m, 50m, 100m }, new[] { "SL", "JE", "DJ", "CKJ" }.Select(k => (decimal)received[k]));
            var returned = goods["rows"].Single(r => (string)r["DJLX"] == "2");
            Assert.Equal(new[] { -2m, -100m }, new[] { "SL", "JE" }.Select(k => (decimal)returned[k]));
            // A user without the area and warehouse grants gets no rows.
            Assert.Empty(Ok(Get("api/SPJHDApi/GetSummaryByGoods" + keys + "other"))["rows"]);
        }
    }
}
