/*
 * Follows distribution bills from order to audited shop bill. SeedShop gives C01 20 S and 8 M, and
 * gives the shop G01 a receivable row of 300 and 100 that the answers report as 200 owed. ShopBill
 * runs order → notice → shop bill and returns the shop bill's number. Audit then posts that bill's
 * audit with one receipt line and one cost line. The tests check numbering, details, stock,
 * closing flags, receivables, refused repeats, print and delete.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// The distribution to own shops, order (PHJRD) / return request (PTSQD) → notice (PSEND / PTSND) → shop
    /// bill (SDPHD / SDTHD) and its audit. The shop is G01 (the bills' DM1): a customer and a warehouse of one code.
    /// </summary>
    public class DistributionTests : BillTest
    {
        private void SeedShop()
        {
            SeedMasterRows();
            Sql(@"INSERT INTO KEHU (KHDM, KHMC) VALUES ('G01','一号店');
                  INSERT INTO CANGKU (CKDM, CKMC) VALUES ('G01','一号店');
                  INSERT INTO FHLX (LXDM, LXMC) VALUES ('01','配货');
                  INSERT INTO SPKCB (CKDM, KWDM, SPDM, GG1DM, GG2DM, SL, SL1) VALUES ('C01','000','SP1','01','S',20,0),('C01','000','SP1','01','M',8,0);
                  INSERT INTO YSYF (DM, SFLX, FZXX, JE, JE1) VALUES ('G01','1','',300,100)");
        }

        /// <summary>The shop bill made from a new order (0) or return request (1) and its notice</summary>
        private string ShopBill(int billType)
        {
            SeedShop();
            // The order's number comes back under BillNo for billtype 0 and under DJBH for
            // billtype 1.
            string order = (string)Ok(Post("api/PHJRDApi/Edit", NewBill(billType)))[billType == 0 ? "BillNo" : "DJBH"];
            // The execution answers info rather than success, so Data is read without Ok; it holds
            // the notice number.
            string notice = (string)Post("api/PHJRDApi/EditJS", Execute(billType, order, "S", "M"))["Data"];
            // Executing the notice for S yields the shop bill's number.
            return (string)Ok(Post("api/PSENDApi/EditJS", Execute(billType, notice, "S")));
        }

        private static JObject Audit(int billType, string djbh, decimal ssje, decimal fyje, decimal zrje)
        {
            // YS 1 marks the audit. The receipt and cost lines are sent even when their amounts
            // are 0.
            var form = new { BillType = billType, DJBH = djbh, QDDM = "000", DM1 = "G01", DM2 = "C01", SL = 15, JE = 750, YS = 1, SHR = "admin", SHRQ = Date, YSR = "admin", SSJE = ssje, FYJE = fyje, ZRJE = zrje, SFKFS = "01", FZXX = "" };
            return Post("api/SDPHDApi/Edit", new { form, list = new { }, receipt = new[] { new { SKZH = "Z01", SKJE = ssje } }, cost = new[] { new { KMDM = "K01", JE = fyje } } });
        }

        [Fact]
        public void An_order_is_created_read_executed_into_a_notice_printed_and_deleted()
        {
            SeedShop();
            string djbh = (string)Ok(Post("api/PHJRDApi/Edit", NewBill(0)))["BillNo"];
            // The first order of the day is PA1 followed by Today(1).
            Assert.Equal("PA1" + Today(1), djbh);
            var details = Ok(Get("api/PHJRDApi/GetDetails?billtype=0&dm1=G01&djbh=" + djbh));
            // 200 is the shop's opening debt from SeedShop.
            Assert.Equal(200m, (decimal)details["MainInfo"]["DebtMoney"]);
            Assert.Equal(15m, (decimal)details["DetailsOfGoods"].Single()["SL"]);
            // SL_3 adds up to C01's stock of 20 + 8 = 28.
            Assert.Equal(28m, Ok(Get("api/PHJRDApi/GetDetailsByGoods?billtype=0&ckdm=C01&djbh=" + djbh)).Sum(r => (decimal)r["SL_3"]));

            Refused(Post("api/PHJRDApi/EditJS", new { billtype = 0, djbh }), "对不起,缺少参数ckdm");
            var executed = Post("api/PHJRDApi/EditJS", Execute(0, djbh, "S", "M"));
            Assert.Equal("执行成功", (string)executed["Msg"]);                       // answered as "info", left as written
            Assert.Equal("PA2" + Today(1), (string)executed["Data"]);
            // The notice made from the order carries the shop's 200 debt in JE_2.
            Assert.Equal(200m, Number("SELECT JE_2 FROM PSEND WHERE LXDJ = @0", djbh));
            Assert.Equal(10m, Number("SELECT SL FROM PSENDMX WHERE GG2DM = 'S'"));
            string byGoods = "api/PHJRDApi/GetDetailsByGoods?billtype=0&ckdm=C01&djbh=" + djbh;
            Assert.Equal(1m, (decimal)Ok(Get(byGoods))[0]["SLL"]);
            // Auditing the notice (YS 1) is what gives the order's S line an SL_1N of 10.
            Ok(Post("api/PSENDApi/Edit", new { form = new { BillType = 0, DJBH = (string)executed["Data"], DM2 = "C01", DM2_1 = "000", YS = 1, YSR = "admin", YSRQ = Date } }));
            Assert.Equal(10m, (decimal)Ok(Get(byGoods)).Single(r => (string)r["GG2DM"] == "S")["SL_1N"]);

            Ok(Post("api/PHJRDApi/EditPrint", new { billtype = 0, djbh, count = 2 }));
            Assert.Equal(2m, Number("SELECT BYZD9 FROM PHJRD"));
            Refused(Post("api/PHJRDApi/EditDelete", new { billtype = 0 }), "对不起,缺少参数djbh");
            Ok(Post("api/PHJRDApi/EditDelete", new { billtype = 0, djbh }));
            Assert.Equal(0m, Number("SELECT COUNT(*) FROM PHJRDMX"));
        }

        [Fact]
        public void A_notice_is_listed_audited_into_reserved_stock_and_executed_into_a_shop_bill()
        {
            SeedShop();
            string djbh = (string)Ok(Post("api/PSENDApi/Edit", NewBill(0)))["orderNo"];
            Assert.Equal("PA2" + Today(1), djbh);
            string list = "api/PSENDApi/Get?billtype=0&billstatus=0&qddm=000&allrkstocks=1&allstocks=0&usercode=admin&rq=" + Date;
            // With allstocks=0 the list stays empty until admin is granted C01 in USERCK.
            Assert.Empty(Ok(Get(list))["rows"]);
            Sql("INSERT INTO USERCK (USERID, CKDM) VALUES ('admin','C01')");
            Assert.Equal("一号店", (string)Ok(Get(list))["rows"].Single()["KHMC"]);
            Assert.Equal(750m, (decimal)Ok(Get("api/PSENDApi/GetDetails?billtype=0&djbh=" + djbh))["DetailsOfGoods"][0]["JE"]);
            Assert.Equal(28m, (decimal)Ok(Get("api/PSENDApi/GetDetailsByGoods?billtype=0&ckdm=C01&djbh=" + djbh)).Single()["SL_1"]);

            Ok(Post("api/PSENDApi/Edit", new { form = new { BillType = 0, DJBH = djbh, DM2 = "C01", DM2_1 = "000", YS = 1, YSR = "admin", YSRQ = Date } }));
            // After the notice's audit, S has 10 in SL1, the notice's quantity of S.
            Assert.Equal(10m, Number("SELECT SL1 FROM SPKCB WHERE GG2DM = 'S'"));
            Assert.Equal("1", (string)Value("SELECT JZ FROM PSEND"));
            // Once the notice is audited, any further edit is refused, even one that only changes
            // BZ.
            Refused(Post("api/PSENDApi/Edit", new { form = new { BillType = 0, DJBH = djbh, BZ = "x" } }), "对不起,该单据已审核不能重复操作");

            Assert.Equal("PA3" + Today(1), (string)Ok(Post("api/PSENDApi/EditJS", Execute(0, djbh, "S"))));
            // The shop bill keeps its notice's number in BYZD3.
            Assert.Equal(djbh, (string)Value("SELECT BYZD3 FROM SDPHD WHERE JE = 750"));
            Ok(Post("api/PSENDApi/EditPrint", new { billtype = 0, djbh, count = 1 }));
            Ok(Post("api/PSENDApi/EditDelete", new { billtype = 0, djbh }));
            Assert.Equal(0m, Number("SELECT COUNT(*) FROM PSENDMX"));
        }

        [Fact]
        public void The_audit_of_a_shop_bill_takes_stock_out_posts_the_receivable_and_closes_notice_and_order()
        {
            string djbh = ShopBill(0);
            Assert.Equal("PA3" + Today(1), djbh);
            // With AutoJZForSKD set, the audit's receipt is posted in XHSKD with JZ '1', which the
            // check below reads.
            Sql("UPDATE PrineNex_ParamSetting SET AutoJZForSKD = 1");
            Assert.Equal(760m, (decimal)Ok(Audit(0, djbh, 200, 30, 20))["DebtMoney"]);  // 200 + 750 goods + 30 costs - 20 allowance - 200 paid
            // C01 stock after the audit: M 8 - 5 = 3 and S 20 - 10 = 10.
            Assert.Equal(new[] { 3m, 10m }, new[] { "M", "S" }.Select(s => Number("SELECT SL FROM SPKCB WHERE CKDM = 'C01' AND GG2DM = @0", s)));
            Assert.Equal(1m, Number("SELECT COUNT(*) FROM PHJRD WHERE JS = '1' AND SP = '1'"));
            Assert.Equal(1m, Number("SELECT COUNT(*) FROM PSEND WHERE JS = '1' AND SP = '1'"));
            // The order's M line records the 5 taken out in SL_2.
            Assert.Equal(5m, Number("SELECT SL_2 FROM PHJRDMX WHERE GG2DM = 'M'"));
            // The 20 allowance is posted in YSTZD as -20.
            Assert.Equal(-20m, Number("SELECT JE FROM YSTZD WHERE YDJH = @0", djbh));
            Assert.Equal(200m, Number("SELECT SKJE FROM XHSKD WHERE YDJH = @0 AND JZ = '1'", djbh));
            // A second audit is refused.
            Refused(Audit(0, djbh, 0, 0, 0), "对不起,该单据已结算不能重复操作");

            // The 200 receipt comes back in the bill's receipt details.
            Assert.Equal(200m, (decimal)Ok(Get("api/SDPHDApi/GetDetails?billtype=0&dm1=G01&djbh=" + djbh))["DetailsOfReceipt"].Single()["SKJE"]);
            Assert.Equal(50m, (decimal)Ok(Get("api/SDPHDApi/GetLatestPrice?qddm=000&khdm=G01&spdm=SP1")));
            Assert.Equal(15m, (decimal)Ok(Get("api/SDPHDApi/GetLatestSale?qddm=000&khdm=G01&spdm=SP1"))["SL"]);
            Refused(Get("api/SDPHDApi/GetLatestSale?qddm=000&spdm=SP1"), "对不起,缺少参数khdm");
            Ok(Post("api/SDPHDApi/EditPrint", new { billtype = 0, djbh, count = 1 }));
            Ok(Post("api/SDPHDApi/EditDelete", new { billtype = 0, djbh }));
            // Deleting the bill also removes its receipt lines.
            Assert.Equal(0m, Number("SELECT COUNT(*) FROM SDPHD_SK"));
        }

        [Fact]
        public void The_audit_of_a_shop_return_puts_the_goods_back_in_stock_and_takes_the_amount_off_the_receivable()
        {
            string djbh = ShopBill(1);
            // The return chain numbers the request, notice and shop bill PA4, PA5 and PA6; the
            // list below finds the notice as PA5.
            Assert.Equal("PA6" + Today(1), djbh);
            Assert.Equal("PA5" + Today(1), (string)Ok(Get("api/PSENDApi/Get?billtype=1&allstocks=1" + ListKeys + Date))["rows"].Single()["DJBH"]);
            Assert.Equal(1m, (decimal)Ok(Get("api/PHJRDApi/GetDetailsByGoods?billtype=1&ckdm=C01&djbh=" + Value("SELECT DJBH FROM PTSQD")))[0]["SLL"]);
            // The audit sends 0 receipt, 0 cost and 0 allowance, so only the 750 returned comes
            // off the 200 debt: 200 - 750 = -550.
            Assert.Equal(-550m, (decimal)Ok(Audit(1, djbh, 0, 0, 0))["DebtMoney"]);    // 200 - 750 returned
            // C01 stock after the return: M 8 + 5 = 13 and S 20 + 10 = 30.
            Assert.Equal(new[] { 13m, 30m }, new[] { "M", "S" }.Select(s => Number("SELECT SL FROM SPKCB WHERE CKDM = 'C01' AND GG2DM = @0", s)));
            Assert.Equal(1m, Number("SELECT COUNT(*) FROM PTSQD WHERE JS = '1' AND SP = '1'"));
            Assert.Equal(1m, Number("SELECT COUNT(*) FROM PTSND WHERE JS = '1' AND SP = '1'"));
            // Repeating the return's audit is refused like the sale's.
            Refused(Audit(1, djbh, 0, 0, 0), "对不起,该单据已结算不能重复操作");
            Assert.Equal(15m, (decimal)Ok(Get("api/SDPHDApi/GetDetails?billtype=1&djbh=" + djbh))["DetailsOfGoods"].Single()["SL"]);
            Ok(Post("api/SDPHDApi/EditDelete", new { billtype = 1, djbh }));
            // Deleting the return empties SDTHDMX, the return's line table.
            Assert.Equal(0m, Number("SELECT COUNT(*) FROM SDTHDMX"));
        }
    }
}
