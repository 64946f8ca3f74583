/*
 * Runs delivery notices and return notices through api/JSENDApi. A notice is created, found in the
 * list, read with its details and stock figures, executed into a receipt (SPJHD) or return bill
 * (SPTHD), printed and deleted. The bill number of each step is asserted, and the figures carried
 * over are checked against the seeded stock and balance rows.
 */
using System;
using System.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// Delivery notices (JSEND, billtype 0) and return notices (JTSND, billtype 1): create, read, execute into a
    /// receipt or return bill, print, delete
    /// </summary>
    public class PurchaseNoticeTests : BillTest
    {
        [Fact]
        public void A_notice_is_created_read_executed_into_a_receipt_printed_and_deleted()
        {
            SeedMasterRows();
            // Stock for SP1 01/S in C01 and a balance row for vendor G01 feed the stock and amount
            // figures asserted below.
            Sql(@"INSERT INTO SPKCB (CKDM, KWDM, SPDM, GG1DM, GG2DM, SL, SL1) VALUES ('C01','000','SP1','01','S',7,2);
                  INSERT INTO YSYF (DM, SFLX, FZXX, JE, JE1) VALUES ('G01','0','',500,100)");
            // A new delivery notice returns its number under "key"; the return notice below uses
            // "DJBH".
            string djbh = (string)Ok(Post("api/JSENDApi/Edit", NewBill(0)))["key"];
            Assert.Equal("JA2" + Today(1), djbh);
            Assert.Equal(djbh, (string)Ok(Get("api/JSENDApi/Get?billtype=0" + ListKeys + Date))["rows"].Single()["DJBH"]);
            var details = Ok(Get("api/JSENDApi/GetDetails?billtype=0&dm1=G01&djbh=" + djbh));
            Assert.Equal(750m, (decimal)details["DetailsOfGoods"][0]["JE"]);
            // MainInfo 400 matches the balance row's JE 500 minus JE1 100; the return test's 300
            // and 100 give 200 the same way.
            Assert.Equal(400m, (decimal)details["MainInfo"]);
            var byGoods = Ok(Get("api/JSENDApi/GetDetailsByGoods?billtype=0&ckdm=C01&djbh=" + djbh)).Single();
            // SL_1 is the seeded stock of 7. SL_2, 5, matches 7 minus the seeded SL1 of 2.
            Assert.Equal(7m, (decimal)byGoods["SL_1"]);
            Assert.Equal(5m, (decimal)byGoods["SL_2"]);

            // Executing the notice creates a receipt numbered with JA3, while notices use JA2.
            Assert.Equal("JA3" + Today(1), (string)Ok(Post("api/JSENDApi/EditJS", Execute(0, djbh, "S"))));
            // The receipt's BYZD3 holds the number of the notice it came from.
            Assert.Equal(djbh, (string)Value("SELECT BYZD3 FROM SPJHD"));
            // The receipt carries the notice's amount 750 and the vendor balance 400 as JE_2.
            Assert.Equal(new[] { 750m, 400m }, new[] { "JE", "JE_2" }.Select(c => Number("SELECT " + c + " FROM SPJHD")));
            Assert.Equal(2m, Number("SELECT COUNT(*) FROM SPJHDMX"));
            // executed again once 4 of the 10 × S are in: the receipt takes and prices only what is still open
            Sql("UPDATE JSENDMX SET SL_2 = 4 WHERE GG2DM = 'S'");
            string rest = (string)Ok(Post("api/JSENDApi/EditJS", Execute(0, djbh, "S")));
            // The second receipt, looked up by its own number, has lower quantity and amount than
            // the first, because only what is still open is taken.
            Assert.Equal(new[] { 11m, 550m }, new[] { "SL", "JE" }.Select(c => Number("SELECT " + c + " FROM SPJHD WHERE DJBH = @0", rest)));

            Ok(Post("api/JSENDApi/EditPrint", new { billtype = 0, djbh, count = 1 }));
            Sql("UPDATE JSEND SET YS = '1'");
            // Once YS is '1' the notice counts as audited and any further edit is refused.
            Refused(Post("api/JSENDApi/Edit", new { form = new { BillType = 0, DJBH = djbh, BZ = "x" } }), "对不起,该单据已审核不能重复操作");
            // Deleting still succeeds after the print and the audit flag, and it removes the
            // notice's detail rows.
            Ok(Post("api/JSENDApi/EditDelete", new { billtype = 0, djbh }));
            Assert.Equal(0m, Number("SELECT COUNT(*) FROM JSENDMX"));
        }

        [Fact]
        public void A_return_notice_is_executed_into_a_return_bill_that_carries_the_vendors_debt()
        {
            SeedMasterRows();
            Sql("INSERT INTO YSYF (DM, SFLX, FZXX, JE, JE1) VALUES ('G01','0','',300,100)");
            // Billtype 1 stores the notice in JTSND, numbered with JA5.
            string djbh = (string)Ok(Post("api/JSENDApi/Edit", NewBill(1)))["DJBH"];
            Assert.Equal("JA5" + Today(1), djbh);
            Assert.Equal(djbh, (string)Ok(Get("api/JSENDApi/Get?billtype=1" + ListKeys + Date))["rows"][0]["DJBH"]);
            Assert.Equal(200m, (decimal)Ok(Get("api/JSENDApi/GetDetails?billtype=1&dm1=G01&djbh=" + djbh))["MainInfo"]);
            // For a return notice, stock by goods reports the notice quantity, 15, as SL.
            Assert.Equal(15m, (decimal)Ok(Get("api/JSENDApi/GetDetailsByGoods?billtype=1&ckdm=C01&djbh=" + djbh))[0]["SL"]);

            // A return notice executes into a return bill numbered with JA6.
            Assert.Equal("JA6" + Today(1), (string)Ok(Post("api/JSENDApi/EditJS", Execute(1, djbh, "S"))));
            // The return bill's JE_2 carries the vendor balance of 200, and BYZD3 links it back to
            // the notice.
            Assert.Equal(200m, Number("SELECT JE_2 FROM SPTHD WHERE BYZD3 = @0", djbh));
            Assert.Equal(15m, Number("SELECT SUM(SL) FROM SPTHDMX"));

            Ok(Post("api/JSENDApi/EditPrint", new { billtype = 1, djbh, count = 3 }));
            // The print count of 3 is stored in JTSND.BYZD9.
            Assert.Equal(3m, Number("SELECT BYZD9 FROM JTSND"));
            Ok(Post("api/JSENDApi/EditDelete", new { billtype = 1, djbh }));
            Assert.Equal(0m, Number("SELECT COUNT(*) FROM JTSND"));
        }
    }
}
