using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// J17: purchase statistics by line and by goods (VW_SPJHMX), restricted to the user's areas and statistics warehouses
    /// </summary>
    public class PurchaseStatisticsTests : BillTest
    {
        /// <summary>An Edit body of SPJHDApi saved, then audited (the save of a return answers info, not success)</summary>
        private void Audited(JObject bill)
        {
            var form = (JObject)bill["form"];
            form["DJBH"] = (string)Post("api/SPJHDApi/Edit", bill)["Data"]["DJBH"];
            form.Merge(JObject.FromObject(new { SH = 1, SHR = "admin", SHRQ = Date, SSJE = 0, FYJE = 0, ZRJE = 0, SFKFS = "01", FZXX = "" }));
            Post("api/SPJHDApi/Edit", new { form, list = new { } });
        }

        [Fact]
        public void Statistics_by_line_and_by_goods_see_only_the_users_areas()
        {
            SeedMasterRows();
            Audited(JObject.FromObject(NewBill(0)));                                 // receipt: 10 × S and 5 × M at 50
            var vendorReturn = JObject.FromObject(NewBill(1));                       // return: 2 × S at 50
            vendorReturn["form"]["SL"] = 2; vendorReturn["form"]["JE"] = 100;
            vendorReturn["list"]["inserted"] = JArray.FromObject(new[] { new { SPDM = "SP1", GG1DM = "01", GG2DM = "S", SL = 2, CKJ = 100, DJ = 50, JE = 100 } });
            Audited(vendorReturn);
            Sql(@"INSERT INTO USERQY (USERID, QYDM) VALUES ('admin','01');
                  INSERT INTO USERTJCK (USERID, CKDM) VALUES ('admin','C01');");
            string keys = "?qddm=000&rq=" + Date + "%E5%88%B0" + Date + "&ys=1&allareas=0&stocksbrowseanalyse=0&usercode=";

            var lines = Ok(Get("api/SPJHDApi/GetStatisticsDetails" + keys + "admin"));
            Assert.Equal(3, lines["rows"].Count());
            Assert.Equal("布料厂", (string)lines["rows"][0]["GHSMC"]);
            Assert.Equal(650m, (decimal)lines["summary"]["JE"]);
            var goods = Ok(Get("api/SPJHDApi/GetSummaryByGoods" + keys + "admin&ckj=BZSJ"));
            var received = goods["rows"].Single(r => (string)r["DJLX"] == "1");
            Assert.Equal(new[] { 15m, 750m, 50m, 100m }, new[] { "SL", "JE", "DJ", "CKJ" }.Select(k => (decimal)received[k]));
            var returned = goods["rows"].Single(r => (string)r["DJLX"] == "2");
            Assert.Equal(new[] { -2m, -100m }, new[] { "SL", "JE" }.Select(k => (decimal)returned[k]));
            Assert.Empty(Ok(Get("api/SPJHDApi/GetSummaryByGoods" + keys + "other"))["rows"]);
        }
    }
}
