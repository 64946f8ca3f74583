/*
 * Drives wholesale bills end to end through the HTTP API. Bill seeds a customer and walks an order
 * through a notice into a bill. Each test then seeds stock, receivable and settings rows with Sql
 * before auditing through Audit. The delivery test checks the stock, receivable and settlement
 * rows the audit writes, the refusals of a repeated edit and of a second audit, then the read
 * endpoints, memo, print count and delete. The return test checks the reverse movements and the
 * agent's bill, which is made when that setting and the customer fields are set.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// Wholesale delivery bills (PFXHD, billtype 0) and wholesale return bills (PFTHD, billtype 1): the chain order →
    /// notice → bill, the audit that moves stock (SPKCB) and the receivable (YSYF) and settles, price and stock help,
    /// history, print memo, print, delete
    /// </summary>
    public class WholesaleBillTests : BillTest
    {
        /// <summary>The bill made from a new order (return request) and its notice</summary>
        private string Bill(int billType)
        {
            // The customer has to exist before the order, since the order form names it. The
            // order's DJBH is read from the returned object, while both executions return the new
            // bill number itself.
            SeedCustomer();
            string order = (string)Ok(Post("api/PFJRDApi/Edit", NewSale(billType)))["DJBH"];
            string notice = (string)Ok(Post("api/PFJRDApi/EditJS", Execute(billType, order, "S", "M")));
            return (string)Ok(Post("api/FSENDAPI/EditJS", Execute(billType, notice, "S")));
        }

        /// <summary>
        /// Posts an audit (SH = 1) of a bill whose totals match what NewSale orders: 15 pieces
        /// worth 750. ssje is the amount received, fyje the costs and zrje the allowance, with
        /// receipt and cost giving their rows. list is empty, so no bill lines change. The return
        /// test passes null rows and zeros to audit with no money at all.
        /// </summary>
        private static JObject Audit(int billType, string djbh, object receipt, object cost, decimal ssje, decimal fyje, decimal zrje)
        {
            var form = new { BillType = billType, DJBH = djbh, QDDM = "000", DM1 = "K01", DM2 = "C01", SL = 15, JE = 750, SH = 1, SHR = "admin", SHRQ = Date, SSJE = ssje, FYJE = fyje, ZRJE = zrje, SFKFS = "01", FZXX = "" };
            return Post("api/PFXHDApi/Edit", new { form, list = new { }, receipt, cost });
        }

        [Fact]
        public void The_audit_of_a_delivery_bill_moves_stock_and_receivable_settles_and_closes_its_order_and_notice()
        {
            string djbh = Bill(0);
            // Delivery bills are numbered with the PA3 prefix; return bills below use PA6.
            Assert.Equal("PA3" + Today(1), djbh);
            // Seeds 20 pieces of each size and a receivable of 100 for K01. It also turns on
            // automatic posting of receipts, seen below as JZ = '1' on XHSKD, and the
            // repeated-edit check that refuses the next post.
            Sql(@"INSERT INTO SPKCB (CKDM, KWDM, SPDM, GG1DM, GG2DM, SL, SL1) VALUES ('C01','000','SP1','01','S',20,0),('C01','000','SP1','01','M',20,0);
                  INSERT INTO YSYF (DM, SFLX, FZXX, JE, JE1) VALUES ('K01','1','',100,0);
                  UPDATE PrineNex_ParamSetting SET AutoJZForSKD = 1, UseRepetitiveVerify = 1;");
            var repeated = new { form = new { BillType = 0, DJBH = djbh }, list = new { inserted = new[] { new { SPDM = "SP1", GG1DM = "01", GG2DM = "S", SL = 1 } } } };
            // With the repeated-edit check on, inserting a line into a bill made from a notice is
            // refused. The message asks the user to cancel the bill and edit it again.
            Refused(Post("api/PFXHDApi/Edit", repeated), "数据已被修改,请先取消单据后重新编辑");

            // Audits with 500 received in one receipt row, 30 in one cost row and an allowance of
            // 20.
            var audited = Ok(Audit(0, djbh, new[] { new { SKZH = "Z01", SKJE = 500 } }, new[] { new { KMDM = "K01", JE = 30 } }, 500, 30, 20));
            Assert.Equal(360m, (decimal)audited["oldDebtMoney"]);                    // 100 + 750 goods + 30 costs - 20 allowance - 500 received
            // The bill moves 10 of size S and 5 of M, so stock of 20 each becomes 10 and 15.
            Assert.Equal(new[] { 10m, 15m }, new[] { "S", "M" }.Select(s => Number("SELECT SL FROM SPKCB WHERE GG2DM = @0", s)));
            // Auditing the bill marks its source order settled.
            Assert.Equal("1", (string)Value("SELECT JS FROM PFJRD WHERE SP = '1'"));
            // The notice line for S records the 10 pieces delivered in SL_2.
            Assert.Equal(10m, Number("SELECT SL_2 FROM FSENDMX WHERE GG2DM = 'S'"));
            Assert.Equal(new[] { 750m, 490m }, new[] { "JE", "JE_1" }.Select(c => Number("SELECT " + c + " FROM XHJSD WHERE YDJH = @0", djbh)));
            // The allowance is written to YSTZD as a negative adjustment, and the costs to XHFYD,
            // each marked settled.
            Assert.Equal(-20m, Number("SELECT JE FROM YSTZD WHERE YDJH = @0 AND JS = '1'", djbh));
            Assert.Equal(30m, Number("SELECT JE FROM XHFYD WHERE YDJH = @0 AND JS = '1'", djbh));
            Assert.Equal(500m, Number("SELECT SKJE FROM XHSKD WHERE YDJH = @0 AND JZ = '1'", djbh));
            // A second audit of the same bill is refused as already settled, even with no money in
            // it.
            Refused(Audit(0, djbh, null, null, 0, 0, 0), "对不起,该单据已结算不能重复操作");

            var details = Ok(Get("api/PFXHDApi/GetDetails?billtype=0&dm1=K01&djbh=" + djbh));
            // The details report the same 360 debt and the single receipt and cost rows from the
            // audit.
            Assert.Equal(new[] { 360m, 500m, 30m }, new[] { details["MainInfo"]["DebtMoney"], details["DetailsOfReceipt"].Single()["SKJE"], details["DetailsOfCost"].Single()["JE"] }.Select(v => (decimal)v));
            Assert.Equal(djbh, (string)Ok(Get("api/PFXHDApi/Get?billtype=0" + SaleListKeys + Date))["rows"].Single()["DJBH"]);
            Assert.Equal(360m, (decimal)Ok(Get("api/PFXHDApi/GetLedger?khdm=K01"))["DebtMoney"]);
            var info = Ok(Get("api/PFXHDApi/GetInfo?qddm=000&ckdm=C01&khdm=K01&spdm=SP1&rebate=1&iskehu=1&zklb=01"));
            // The latest price is 50 per piece (750 over 15), and the stock left over both sizes
            // is 10 + 15 = 25.
            Assert.Equal(50m, (decimal)info["LatestPrice"]);
            Assert.Equal(25m, info["Inventory"].Sum(r => (decimal)r["SL"]));
            var history = Ok(Get("api/PFXHDApi/GetHistorySale?qddm=000&ckdm=C01&khdm=K01&spdm=SP1"));
            Assert.Equal(25m, (decimal)history["Inventory"]["ckInventory"]);
            Assert.Equal(750m, (decimal)history["HistorySale"]["JE"]);
            Assert.Equal(750m, (decimal)Ok(Get("api/PFXHDApi/GetMoreHistorySale?qddm=000&khdm=K01&spdm=SP1"))["rows"].Single()["JE"]);
            // GetInventory needs spdm. With it, it returns one row for each of the two sizes in
            // C01.
            Refused(Get("api/PFXHDApi/GetInventory?ckdm=C01"), "对不起,缺少参数spdm");
            Assert.Equal(2, Ok(Get("api/PFXHDApi/GetInventory?ckdm=C01&spdm=SP1"))["Inventory"].Count());

            // EditSave stores the print memo in BYZD2, and EditByzd reads it back.
            Ok(Post("api/PFXHDApi/EditSave", new { BillType = 0, DJBH = djbh, byzd2 = "月结" }));
            Assert.Equal("月结", (string)Ok(Post("api/PFXHDApi/EditByzd", new { BillType = 0, DJBH = djbh }))["BYZD2"]);
            Ok(Post("api/PFXHDApi/EditPrint", new { billtype = 0, djbh, count = 1 }));
            // The print count lands in BYZD9 on the bill header.
            Assert.Equal(1m, Number("SELECT BYZD9 FROM PFXHD"));
            Ok(Post("api/PFXHDApi/EditDelete", new { billtype = 0, djbh }));
            // Deleting the bill also removes its lines.
            Assert.Equal(0m, Number("SELECT COUNT(*) FROM PFXHDMX"));
        }

        [Fact]
        public void The_audit_of_a_return_bill_takes_the_goods_back_off_the_receivable_and_makes_the_agents_bill()
        {
            string djbh = Bill(1);
            Assert.Equal("PA6" + Today(1), djbh);
            // Before the return only size S is stocked, with 2 pieces, and the receivable is 1000.
            // CreateDLSHD together with the customer's BYZD4 and BYZD2 makes the audit write a
            // DLSHD bill.
            Sql(@"INSERT INTO SPKCB (CKDM, KWDM, SPDM, GG1DM, GG2DM, SL, SL1) VALUES ('C01','000','SP1','01','S',2,0);
                  INSERT INTO YSYF (DM, SFLX, FZXX, JE, JE1) VALUES ('K01','1','',1000,0);
                  UPDATE PrineNex_ParamSetting SET CreateDLSHD = 1;
                  UPDATE KEHU SET BYZD4 = 'JG01', BYZD2 = '1';");
            Assert.Equal(djbh, (string)Ok(Get("api/PFXHDApi/Get?billtype=1" + SaleListKeys + Date))["rows"].Single()["DJBH"]);
            Ok(Post("api/PFXHDApi/EditSave", new { BillType = 1, DJBH = djbh, byzd2 = "质量问题" }));
            Assert.Equal("质量问题", (string)Ok(Post("api/PFXHDApi/EditByzd", new { BillType = 1, DJBH = djbh }))["BYZD2"]);

            // The return takes 750 off the receivable: 1000 - 750 = 250.
            Assert.Equal(250m, (decimal)Ok(Audit(1, djbh, null, null, 0, 0, 0))["oldDebtMoney"]);
            // The 10 S come back onto the 2 in stock (12), and the 5 M create a new row of 5.
            Assert.Equal(new[] { 12m, 5m }, new[] { "S", "M" }.Select(s => Number("SELECT SL FROM SPKCB WHERE GG2DM = @0", s)));
            // The return's settlement is written as a negative amount.
            Assert.Equal(-750m, Number("SELECT JE FROM XHJSD WHERE YDJH = @0", djbh));
            // The audit marks both the return notice and the return request with SP = '1'.
            Assert.Equal(new[] { "1", "1" }, new[] { "FTSND", "FTSQD" }.Select(t => (string)Value("SELECT SP FROM " + t)));
            // The agent's bill copies the 750 and has two lines, one for each size.
            Assert.Equal(750m, Number("SELECT JE FROM DLSHD WHERE LXDJ = @0", djbh));
            Assert.Equal(2m, Number("SELECT COUNT(*) FROM DLSHDMX"));
            Assert.Equal(15m, (decimal)Ok(Get("api/PFXHDApi/GetDetails?billtype=1&dm1=K01&djbh=" + djbh))["DetailsOfGoods"].Single()["SL"]);

            Ok(Post("api/PFXHDApi/EditPrint", new { billtype = 1, djbh, count = 2 }));
            // Return bills keep their print count in BYZD9 of PFTHD.
            Assert.Equal(2m, Number("SELECT BYZD9 FROM PFTHD"));
            Ok(Post("api/PFXHDApi/EditDelete", new { billtype = 1, djbh }));
            Assert.Equal(0m, Number("SELECT COUNT(*) FROM PFTHD"));
        }
    }
}
