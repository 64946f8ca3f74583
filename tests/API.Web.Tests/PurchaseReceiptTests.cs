using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// Goods receipts (SPJHD, billtype 0) and returns to the vendor (SPTHD, billtype 1): the chain order → notice →
    /// receipt, the audit that moves stock (SPKCB) and the payable (YSYF), price and stock help, print, delete
    /// </summary>
    public class PurchaseReceiptTests : BillTest
    {
        /// <summary>The bill made from a new order and its notice</summary>
        private string Receipt(int billType)
        {
            // Chain order → notice → receipt. Return requests give their number under BILLNO.
            SeedMasterRows();
            string order = (string)Ok(Post("api/JORDERApi/Edit", NewBill(billType)))[billType == 0 ? "DJBH" : "BILLNO"];
            string notice = (string)Ok(Post("api/JORDERApi/EditJS", Execute(billType, order, "S", "M")));
            return (string)Ok(Post("api/JSENDApi/EditJS", Execute(billType, notice, "S")));
        }

        /// <summary>
        /// Audits the bill (SH 1) with the given amount paid (SSJE), costs (FYJE) and allowance
        /// (ZRJE), plus optional receipt and cost lines.
        /// </summary>
        private static JObject Audit(int billType, string djbh, object receipt, object cost, decimal ssje, decimal fyje, decimal zrje)
        {
            var form = new { BillType = billType, DJBH = djbh, QDDM = "000", DM1 = "G01", DM2 = "C01", DM2_1 = "000", SL = 15, JE = 750, SH = 1, SHR = "admin", SHRQ = Date, SSJE = ssje, FYJE = fyje, ZRJE = zrje, SFKFS = "01", FZXX = "" };
            return Post("api/SPJHDApi/Edit", new { form, list = new { }, receipt, cost });
        }

        [Fact]
        public void The_audit_of_a_receipt_moves_stock_and_payable_and_closes_its_order_and_notice()
        {
            string djbh = Receipt(0);
            Assert.Equal("JA3" + Today(1), djbh);
            // With AutoJZForSKD 1 the payment of the audit is posted at once.
            Sql("UPDATE PrineNex_ParamSetting SET AutoJZForSKD = 1");
            var audited = Ok(Audit(0, djbh, new[] { new { SKZH = "Z01", SKJE = 200 } }, new[] { new { KMDM = "K01", JE = 30 } }, 200, 30, 20));
            Assert.Equal(560m, (decimal)audited["DebtMoney"]);                       // 750 goods + 30 costs - 20 allowance - 200 paid
            // The audit adds the received 10 × S and 5 × M to C01, bin 000.
            Assert.Equal(10m, Number("SELECT SL FROM SPKCB WHERE CKDM = 'C01' AND KWDM = '000' AND GG2DM = 'S'"));
            Assert.Equal(5m, Number("SELECT SL FROM SPKCB WHERE GG2DM = 'M'"));
            Assert.Equal("JS" + djbh, (string)Value("SELECT BYZD4 FROM SPJHD WHERE SH = '1' AND JS = '1'"));
            Assert.Equal("1", (string)Value("SELECT JS FROM JORDER"));
            // The received 10 × S is written back to the notice line.
            Assert.Equal(10m, Number("SELECT SL_2 FROM JSENDMX WHERE GG2DM = 'S'"));
            // The allowance of 20 is posted as an adjustment of −20.
            Assert.Equal(-20m, Number("SELECT JE FROM YFTZD WHERE YDJH = @0", djbh));
            Assert.Equal(760m, Number("SELECT JE FROM JHFKD WHERE YDJH = @0", djbh));
            // A settled receipt cannot be audited again.
            Refused(Audit(0, djbh, null, null, 0, 0, 0), "对不起,该单据已结算不能重复操作");

            var ledger = Ok(Get("api/SPJHDApi/GetLedger?khdm=G01"));
            // The ledger balance equals the DebtMoney of the audit, 560.
            Assert.Equal(new[] { 560m, 0m, 560m }, new[] { "JE", "JE1", "DebtMoney" }.Select(k => (decimal)ledger[k]));
            var details = Ok(Get("api/SPJHDApi/GetDetails?billtype=0&dm1=G01&djbh=" + djbh));
            Assert.Equal(200m, (decimal)details["DetailsOfReceipt"].Single()["SKJE"]);
            Assert.Equal(30m, (decimal)details["DetailsOfCost"].Single()["JE"]);
            Assert.Equal(djbh, (string)Ok(Get("api/SPJHDApi/Get?billtype=0" + ListKeys + Date))["rows"].Single()["DJBH"]);
            var info = Ok(Get("api/SPJHDApi/GetInfo?qddm=000&ckdm=C01&khdm=G01&spdm=SP1&rebate=1&iskehu=0"));
            // The latest price 50 comes from this receipt. Stock 15 = 10 + 5.
            Assert.Equal(50m, (decimal)info["LatestPrice"]);
            Assert.Equal(15m, info["Inventory"].Sum(r => (decimal)r["SL"]));
            var history = Ok(Get("api/SPJHDApi/GetHistorySale?qddm=000&ckdm=C01&khdm=G01&spdm=SP1"));
            Assert.Equal(15m, (decimal)history["Inventorys"]["CKKC"]);
            Assert.Equal(djbh, (string)history["List"]["DJBH"]);
            Assert.Equal(750m, (decimal)Ok(Get("api/SPJHDApi/GetMoreHistorySale?qddm=000&khdm=G01&spdm=SP1"))["rows"].Single()["JE"]);

            Ok(Post("api/SPJHDApi/EditPrint", new { billtype = 0, djbh, count = 1 }));
            Refused(Post("api/SPJHDApi/EditDelete", new { billtype = 0 }), "对不起,缺少参数djbh");
            Ok(Post("api/SPJHDApi/EditDelete", new { billtype = 0, djbh }));
            // Deleting the receipt also removes its payment lines.
            Assert.Equal(0m, Number("SELECT COUNT(*) FROM SPJHD_SK"));
        }

        [Fact]
        public void The_audit_of_a_return_takes_the_goods_out_of_stock_and_the_amount_off_the_payable()
        {
            string djbh = Receipt(1);
            Assert.Equal("JA6" + Today(1), djbh);
            // S holds 12 in stock and M none. G01 owes 1000.
            Sql(@"INSERT INTO SPKCB (CKDM, KWDM, SPDM, GG1DM, GG2DM, SL, SL1) VALUES ('C01','000','SP1','01','S',12,0);
                  INSERT INTO YSYF (DM, SFLX, FZXX, JE, JE1) VALUES ('G01','0','',1000,0)");
            // The return takes 750 off the payable: 1000 − 750 = 250.
            Assert.Equal(250m, (decimal)Audit(1, djbh, null, null, 0, 0, 0)["Data"]["DebtMoney"]);
            // S: 12 − 10 = 2. M has no stock row, so it drops to −5.
            Assert.Equal(2m, Number("SELECT SL FROM SPKCB WHERE GG2DM = 'S'"));
            Assert.Equal(-5m, Number("SELECT SL FROM SPKCB WHERE GG2DM = 'M'"));
            Assert.Equal(-750m, Number("SELECT JE FROM JHJSD WHERE YDJH = @0", djbh));
            // The audit marks the source return request with SP '1'.
            Assert.Equal("1", (string)Value("SELECT SP FROM JTSQD"));
        }
    }
}
