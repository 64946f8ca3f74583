/*
 * Relocates goods from warehouse C01 to C02 and checks stock after each step. A save with YS set
 * takes stock out of C01, and a save with SH set brings it into C02. A repeated SH save changes
 * nothing. The first save returns the bill number that every later call uses.
 */
using System.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// Stock relocation (SPYCD) from warehouse C01 (DM1) to C02 (DM2): out (YS) and in (SH) through Pro_UpdateSpKc,
    /// list, lines, price and history help, print, delete
    /// </summary>
    public class StockMoveTests : BillTest
    {
        /// <summary>
        /// With an empty djbh, the body carries two lines, 4 S and 2 M at 50. With a bill number,
        /// it sends no lines, only the header with its YS and SH flags.
        /// </summary>
        private static object Move(string djbh, int ys, int sh)
        {
            var form = new { DJBH = djbh, RQ = Date, QDDM = "000", DM1 = "C01", DM2 = "C02", DM4 = "01", YGDM = "Y01", SL = 6, JE = 300, YS = ys, SH = sh, ZDR = "admin" };
            var inserted = djbh != "" ? new object[0] : new object[]
            {
                new { SPDM = "SP1", GG1DM = "01", GG2DM = "S", SL = 4, DJ = 50, JE = 200, SPMC = "衬衫" },
                new { SPDM = "SP1", GG1DM = "01", GG2DM = "M", SL = 2, DJ = 50, JE = 100, SPMC = "衬衫" }
            };
            return new { form, list = new { inserted } };
        }

        [Fact]
        public void Goods_leave_one_warehouse_and_arrive_in_the_other_once()
        {
            SeedTransferRows();
            Sql("INSERT INTO SPKCB (CKDM, KWDM, SPDM, GG1DM, GG2DM, SL, SL1, SL2) VALUES ('C01','000','SP1','01','S',20,0,0),('C01','000','SP1','01','M',20,0,0)");
            string djbh = (string)Ok(Post("api/SPYCDAPi/Edit", Move("", 1, 0)))["DJBH"];
            Assert.Equal("KA3" + Today(1), djbh);
            // After the out step only C01 drops: 20 − 4 = 16 S and 20 − 2 = 18 M. C02 still holds
            // nothing.
            Assert.Equal(new[] { 16m, 18m, 0m }, new[] { Stock("C01", "S"), Stock("C01", "M"), Stock("C02", "S") });
            Ok(Post("api/SPYCDAPi/Edit", Move(djbh, 1, 1)));
            // After two saves with SH set, C02 holds 4 S and 2 M, so the arrival is counted once.
            Ok(Post("api/SPYCDAPi/Edit", Move(djbh, 1, 1)));
            Assert.Equal(new[] { 16m, 4m, 2m }, new[] { Stock("C01", "S"), Stock("C02", "S"), Stock("C02", "M") });

            var row = Ok(Get("api/SPYCDAPi/Get?billstatus=2&qddm=000&usercode=admin&username=admin&allstocks=1&allcustomers=1&onlyeditselfbill=1&rq=" + Date))["rows"].Single();
            Assert.Equal(new[] { djbh, "总仓", "一号店" }, new[] { "DJBH", "YCCKMC", "YRCKMC" }.Select(k => (string)row[k]));
            Assert.Equal(6m, (decimal)Ok(Get("api/SPYCDAPi/GetDetails?djbh=" + djbh)).Single()["SL"]);
            var info = Ok(Get("api/SPYCDAPi/GetInfo?qddm=000&ckdm=C01&khdm=C02&spdm=SP1&pricekind=0&rebate=1&adjustprice=0&iskehu=0"));
            Assert.Equal(50m, (decimal)info["包含价格信息"]["CKJ"]);                   // price kind 0 = BZJJ
            Assert.Equal(50m, (decimal)info["上次移仓价"]);
            // The stock of 34 is C01's remaining 16 + 18.
            Assert.Equal(34m, info["库存"].Sum(r => (decimal)r["SL"]));
            Refused(Get("api/SPYCDAPi/GetInfo?qddm=000&khdm=C02&spdm=SP1"), "对不起,缺少参数ckdm");
            var history = Ok(Get("api/SPYCDAPi/GetHistorySale?qddm=000&ckdm=C01&khdm=C02&spdm=SP1"));
            Assert.Equal(new[] { 34m, 40m }, new[] { "总库存", "可用" }.Select(k => (decimal)history["库存"][k]));
            Assert.Equal(djbh, (string)history["历史移仓记录"]["DJBH"]);
            Assert.Equal(6m, (decimal)Ok(Get("api/SPYCDAPi/GetMoreHistorySale?qddm=000&ckdm=C01&khdm=C02&spdm=SP1&rq=" + Date))["rows"].Single()["SL"]);

            Ok(Post("api/SPYCDAPi/EditPrint", new { djbh, count = 2 }));
            // The print count of 2 is read back from BYZD9.
            Assert.Equal(2m, Number("SELECT BYZD9 FROM SPYCD"));
            Ok(Post("api/SPYCDAPi/EditDelete", new { djbh }));
            // Deleting the same bill a second time is refused.
            Refused(Post("api/SPYCDAPi/EditDelete", new { djbh }), "删除失败");
        }
    }
}
