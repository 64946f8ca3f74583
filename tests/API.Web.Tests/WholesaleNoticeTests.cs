/*
 * Drives wholesale notices through the API. The delivery test seeds stock with a reservation,
 * makes the notice from a new order, reads it, and audits it twice. The first audit fails on too
 * little free stock. The second succeeds once the reservation is cleared and reserves the notice
 * quantities. Executing the notice yields a delivery bill, and auditing that bill uses up the
 * stock and releases the reservation. The return test makes a return notice from a return request,
 * shows that it carries the customer's debt into the return bill, then checks the audited and
 * missing-parameter refusals before deleting.
 */
using System.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// Wholesale delivery notices (FSEND, billtype 0) and return notices (FTSND, billtype 1): read, audit with the
    /// stock check and the reservation, execute into a delivery or return bill, print memo, print, delete
    /// </summary>
    public class WholesaleNoticeTests : BillTest
    {
        [Fact]
        public void A_notice_is_audited_only_with_free_stock_and_executed_into_a_delivery_bill()
        {
            SeedCustomer();
            // Size S has 12 in stock, 4 of them reserved in SL1; size M has 5, none reserved.
            Sql(@"INSERT INTO SPKCB (CKDM, KWDM, SPDM, GG1DM, GG2DM, SL, SL1) VALUES ('C01','000','SP1','01','S',12,4),('C01','000','SP1','01','M',5,0);
                  INSERT INTO ZXMAIN (ID, BYZD5) VALUES ('5','2');
                  INSERT INTO MAIN2 (ID, FLAG17) VALUES ('0','1');");
            string order = (string)Ok(Post("api/PFJRDApi/Edit", NewSale(0)))["DJBH"];
            string djbh = (string)Ok(Post("api/PFJRDApi/EditJS", Execute(0, order, "S", "M")));
            Assert.Equal(djbh, (string)Ok(Get("api/FSENDAPI/Get?billtype=0" + SaleListKeys + Date))["rows"].Single()["DJBH"]);
            Assert.Equal(750m, (decimal)Ok(Get("api/FSENDAPI/GetDetails?billtype=0&dm1=K01&djbh=" + djbh))["DetailsOfGoods"].Single()["JE"]);
            var byGoods = Ok(Get("api/FSENDAPI/GetDetailsByGoods?billtype=0&ckdm=C01&djbh=" + djbh)).Single();
            // Per goods: 15 on the notice (SL), 17 in stock over both sizes (12 + 5, SL_1), and 13
            // of that free (17 - 4, SL_2).
            Assert.Equal(new[] { 15m, 17m, 13m }, new[] { "SL", "SL_1", "SL_2" }.Select(k => (decimal)byGoods[k]));

            // 10 × S wanted, 8 free (12 in stock, 4 reserved)
            var audit = new { form = new { BillType = 0, DJBH = djbh, DM2 = "C01", YS = 1 }, list = new { updated = new[] { new { SPDM = "SP1", GG1DM = "01", GG2DM = "S", SL = 10 } } } };
            // With only 8 free, the audit would leave stock negative, so it is refused.
            Refused(Post("api/FSENDAPI/Edit", audit), "存在负库存,不能保存");
            Sql("UPDATE SPKCB SET SL1 = 0");
            // Clearing the reservation frees all 12, so the same audit passes and returns the
            // notice number as billno.
            Assert.Equal(djbh, (string)Ok(Post("api/FSENDAPI/Edit", audit))["billno"]);
            // The audit reserves the notice quantities: 10 of S and 5 of M.
            Assert.Equal(new[] { 10m, 5m }, new[] { "S", "M" }.Select(s => Number("SELECT SL1 FROM SPKCB WHERE GG2DM = @0", s)));
            // Once a notice is audited, any further edit is refused.
            Refused(Post("api/FSENDAPI/Edit", new { form = new { BillType = 0, DJBH = djbh, BZ = "x" } }), "对不起,该单据已审核不能重复操作");

            Assert.Equal("PA3" + Today(1), (string)Ok(Post("api/FSENDAPI/EditJS", Execute(0, djbh, "S"))));
            // The delivery bill keeps the notice in BYZD3 and the order in LXDJ.
            Assert.Equal(new[] { djbh, order }, new[] { "BYZD3", "LXDJ" }.Select(c => (string)Value("SELECT " + c + " FROM PFXHD")));
            Assert.Equal(750m, Number("SELECT SUM(JE) FROM PFXHDMX"));
            var delivered = new { BillType = 0, DJBH = "PA3" + Today(1), QDDM = "000", DM1 = "K01", DM2 = "C01", SL = 15, JE = 750, SH = 1, SHR = "admin", SHRQ = Date, SSJE = 0, FZXX = "" };
            // Auditing the delivery bill with matching totals (SH = 1) takes 10 S and 5 M out of
            // stock and clears their reservations. SL goes 12 → 2 and 5 → 0, and SL1 goes 10 → 0
            // and 5 → 0.
            Ok(Post("api/PFXHDApi/Edit", new { form = delivered, list = new { } }));
            Assert.Equal(new[] { 2m, 0m, 0m, 0m }, new[] { "SL", "SL1" }.SelectMany(c => new[] { "S", "M" }.Select(s => Number("SELECT " + c + " FROM SPKCB WHERE GG2DM = @0", s))));

            Ok(Post("api/FSENDAPI/EditSave", new { BillType = 0, DJBH = djbh, byzd2 = "加急" }));
            Assert.Equal("加急", (string)Ok(Post("api/FSENDAPI/EditByzd", new { BillType = 0, DJBH = djbh }))["BYZD2"]);
            Ok(Post("api/FSENDAPI/EditPrint", new { billtype = 0, djbh, count = 1 }));
            Ok(Post("api/FSENDAPI/EditDelete", new { billtype = 0, djbh }));
            // Deleting the notice removes its lines too.
            Assert.Equal(0m, Number("SELECT COUNT(*) FROM FSENDMX"));
        }

        [Fact]
        public void A_return_notice_is_executed_into_a_return_bill_that_carries_the_customers_debt()
        {
            SeedCustomer();
            // A receivable of 300 with 100 in JE1 gives a debt of 200.
            Sql("INSERT INTO YSYF (DM, SFLX, FZXX, JE, JE1) VALUES ('K01','1','',300,100)");
            string request = (string)Ok(Post("api/PFJRDApi/Edit", NewSale(1)))["DJBH"];
            string djbh = (string)Ok(Post("api/PFJRDApi/EditJS", Execute(1, request, "S", "M")));
            Assert.Equal(djbh, (string)Ok(Get("api/FSENDAPI/Get?billtype=1" + SaleListKeys + Date))["rows"].Single()["DJBH"]);
            // For return notices, MainInfo is the debt value itself rather than an object.
            Assert.Equal(200m, (decimal)Ok(Get("api/FSENDAPI/GetDetails?billtype=1&dm1=K01&djbh=" + djbh))["MainInfo"]);
            Assert.Equal(15m, (decimal)Ok(Get("api/FSENDAPI/GetDetailsByGoods?billtype=1&ckdm=C01&djbh=" + djbh))[0]["SL"]);
            Ok(Post("api/FSENDAPI/EditSave", new { BillType = 1, DJBH = djbh, byzd2 = "退回" }));
            Assert.Equal("退回", (string)Ok(Post("api/FSENDAPI/EditByzd", new { BillType = 1, DJBH = djbh }))["BYZD2"]);

            Assert.Equal("PA6" + Today(1), (string)Ok(Post("api/FSENDAPI/EditJS", Execute(1, djbh, "S"))));
            // The return bill carries the customer's 200 debt in JE_2.
            Assert.Equal(200m, Number("SELECT JE_2 FROM PFTHD WHERE BYZD3 = @0", djbh));
            Assert.Equal(15m, Number("SELECT SUM(SL) FROM PFTHDMX"));

            Ok(Post("api/FSENDAPI/EditPrint", new { billtype = 1, djbh, count = 3 }));
            Assert.Equal(3m, Number("SELECT BYZD9 FROM FTSND"));
            // Marking the notice audited directly in the table is enough to make the API refuse
            // edits.
            Sql("UPDATE FTSND SET YS = '1'");
            Refused(Post("api/FSENDAPI/Edit", new { form = new { BillType = 1, DJBH = djbh, BZ = "x" } }), "对不起,该单据已审核不能重复操作");
            // Delete needs billType, so a form with only djbh is refused.
            Refused(Post("api/FSENDAPI/EditDelete", new { djbh }), "对不起,缺少参数billType");
            Ok(Post("api/FSENDAPI/EditDelete", new { billtype = 1, djbh }));
            Assert.Equal(0m, Number("SELECT COUNT(*) FROM FTSND"));
        }
    }
}
