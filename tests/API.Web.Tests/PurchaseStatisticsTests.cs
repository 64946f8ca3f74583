using System.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// J17: purchase statistics by line and by goods (VW_SPJHMX), restricted to the user's areas and statistics warehouses
    /// </summary>
    public class PurchaseStatisticsTests : BillTest
    {
        [Fact]
        public void Statistics_by_line_and_by_goods_see_only_the_users_areas()
        {
            SeedMasterRows();
            Sql(@"INSERT INTO VW_SPJHMX (DJLX, DJBH, RQ, QDDM, DM1, DM2, SPDM, GG1DM, GG2DM, CKJ, ZK, DJ, SL, JE, YS) VALUES
                    ('进货','JA3A','2024-05-01','000','G01','C01','SP1','01','S',100,0.5,50,10,500,'1'),
                    ('进货','JA3A','2024-05-01','000','G01','C01','SP1','01','M',100,0.5,50,5,250,'1'),
                    ('退货','JA6A','2024-05-02','000','G01','C01','SP1','01','S',100,0.5,50,-2,-100,'1');
                  INSERT INTO USERQY (USERID, QYDM) VALUES ('admin','01');
                  INSERT INTO USERTJCK (USERID, CKDM) VALUES ('admin','C01');");
            const string keys = "?qddm=000&rq=2024-05-01%E5%88%B02024-05-31&allareas=0&stocksbrowseanalyse=0&usercode=";

            var lines = Ok(Get("api/SPJHDApi/GetStatisticsDetails" + keys + "admin"));
            Assert.Equal(3, lines["rows"].Count());
            Assert.Equal("布料厂", (string)lines["rows"][0]["GHSMC"]);
            Assert.Equal(650m, (decimal)lines["summary"]["JE"]);
            var goods = Ok(Get("api/SPJHDApi/GetSummaryByGoods" + keys + "admin&ckj=BZSJ"));
            var received = goods["rows"].Single(r => (string)r["DJLX"] == "进货");
            Assert.Equal(new[] { 15m, 750m, 50m, 100m }, new[] { "SL", "JE", "DJ", "CKJ" }.Select(k => (decimal)received[k]));
            Assert.Empty(Ok(Get("api/SPJHDApi/GetSummaryByGoods" + keys + "other"))["rows"]);
        }
    }
}
