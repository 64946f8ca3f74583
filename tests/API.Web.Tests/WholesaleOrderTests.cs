/*
 * Drives wholesale orders and return requests through the API. Each test creates a bill with
 * NewSale, checks its list, details and per-goods rows, and stores and reads a print memo. It then
 * executes the bill into a notice and records a print count. Finally it approves the bill by
 * setting JZ directly, and checks that edits are refused while delete still works.
 */
using System.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// Wholesale orders (PFJRD, billtype 0) and wholesale return requests (FTSQD, billtype 1): create, read, print
    /// memo, execute into a notice, print, delete
    /// </summary>
    public class WholesaleOrderTests : BillTest
    {
        [Fact]
        public void An_order_is_created_read_executed_into_a_delivery_notice_printed_and_deleted()
        {
            SeedCustomer();
            // Seeds a debt of 200 (300 - 100) and 7 of S in stock, 2 of them reserved.
            Sql(@"INSERT INTO YSYF (DM, SFLX, FZXX, JE, JE1) VALUES ('K01','1','',300,100);
                  INSERT INTO SPKCB (CKDM, KWDM, SPDM, GG1DM, GG2DM, SL, SL1) VALUES ('C01','000','SP1','01','S',7,2)");
            string djbh = (string)Ok(Post("api/PFJRDApi/Edit", NewSale(0)))["DJBH"];
            // Orders take the FA1 prefix and return requests FA4; notices made from them take FA2
            // and FA5.
            Assert.Equal("FA1" + Today(1), djbh);
            Assert.Equal(djbh, (string)Ok(Get("api/PFJRDApi/Get?billtype=0" + SaleListKeys + Date))["rows"].Single()["DJBH"]);
            var details = Ok(Get("api/PFJRDApi/GetDetails?billtype=0&dm1=K01&djbh=" + djbh));
            Assert.Equal(200m, (decimal)details["MainInfo"]["DebtMoney"]);
            Assert.Equal(750m, (decimal)details["DetailsOfGoods"].Single()["JE"]);
            var small = Ok(Get("api/PFJRDApi/GetDetailsByGoods?billtype=0&ckdm=C01&djbh=" + djbh)).Single(r => (string)r["GG2DM"] == "S");
            // For size S: 7 in stock (SL_3), 5 of it free (7 - 2, SL_3N), and 10 in SL_2N.
            Assert.Equal(new[] { 7m, 5m, 10m }, new[] { "SL_3", "SL_3N", "SL_2N" }.Select(k => (decimal)small[k]));
            Ok(Post("api/PFJRDApi/EditSave", new { BillType = 0, DJBH = djbh, byzd2 = "送货上门" }));
            Assert.Equal("送货上门", (string)Ok(Post("api/PFJRDApi/EditByzd", new { BillType = 0, DJBH = djbh }))["BYZD2"]);

            // Execution needs a warehouse code, so a form without ckdm is refused; Execute
            // supplies it.
            Refused(Post("api/PFJRDApi/EditJS", new { billtype = 0, djbh, gentype = 2, username = "admin" }), "对不起,缺少参数ckdm");
            Assert.Equal("FA2" + Today(1), (string)Ok(Post("api/PFJRDApi/EditJS", Execute(0, djbh, "S", "M"))));
            Assert.Equal(1m, (decimal)Ok(Get("api/PFJRDApi/GetDetailsByGoods?billtype=0&ckdm=C01&djbh=" + djbh))[0]["SLL"]);
            // The notice copies the order's 750 and carries the customer's 200 debt in JE_2.
            Assert.Equal(new[] { 750m, 200m }, new[] { "JE", "JE_2" }.Select(c => Number("SELECT " + c + " FROM FSEND WHERE LXDJ = @0", djbh)));

            Ok(Post("api/PFJRDApi/EditPrint", new { billtype = 0, djbh, count = 2 }));
            Assert.Equal(2m, Number("SELECT BYZD9 FROM PFJRD"));
            Sql("UPDATE PFJRD SET JZ = '1'");
            // Setting JZ = '1' approves the order, after which edits are refused.
            Refused(Post("api/PFJRDApi/Edit", new { form = new { BillType = 0, DJBH = djbh, BZ = "x" } }), "对不起,该单据已审批不能重复操作");
            // An approved order can still be deleted.
            Ok(Post("api/PFJRDApi/EditDelete", new { billtype = 0, djbh }));
            Assert.Equal(0m, Number("SELECT COUNT(*) FROM PFJRDMX"));
        }

        [Fact]
        public void A_return_request_is_executed_into_a_return_notice_and_an_approved_one_is_not_edited()
        {
            SeedCustomer();
            string djbh = (string)Ok(Post("api/PFJRDApi/Edit", NewSale(1)))["DJBH"];
            Assert.Equal("FA4" + Today(1), djbh);
            Assert.Equal(djbh, (string)Ok(Get("api/PFJRDApi/Get?billtype=1" + SaleListKeys + Date))["rows"].Single()["DJBH"]);
            // Return request details are read without dm1.
            Assert.Equal(15m, (decimal)Ok(Get("api/PFJRDApi/GetDetails?billtype=1&djbh=" + djbh))["DetailsOfGoods"][0]["SL"]);
            // Two rows come back, one for each size.
            Assert.Equal(2, Ok(Get("api/PFJRDApi/GetDetailsByGoods?billtype=1&ckdm=C01&djbh=" + djbh)).Count());
            Ok(Post("api/PFJRDApi/EditSave", new { BillType = 1, DJBH = djbh, byzd2 = "次品" }));
            Assert.Equal("次品", (string)Ok(Post("api/PFJRDApi/EditByzd", new { BillType = 1, DJBH = djbh }))["BYZD2"]);

            Assert.Equal("FA5" + Today(1), (string)Ok(Post("api/PFJRDApi/EditJS", Execute(1, djbh, "S", "M"))));
            Assert.Equal(15m, Number("SELECT SL FROM FTSND WHERE LXDJ = @0", djbh));
            Assert.Equal(1m, (decimal)Ok(Get("api/PFJRDApi/GetDetailsByGoods?billtype=1&ckdm=C01&djbh=" + djbh))[0]["SLL"]);
            Ok(Post("api/PFJRDApi/EditPrint", new { billtype = 1, djbh, count = 1 }));

            Sql("UPDATE FTSQD SET JZ = '1'");
            var refused = Post("api/PFJRDApi/Edit", new { form = new { BillType = 1, DJBH = djbh, BZ = "x" } });
            // This refusal comes back with RetType warning, not error.
            Assert.Equal(new[] { "warning", "对不起,该单据已审批不能重复操作" }, new[] { (string)refused["RetType"], (string)refused["Msg"] });
            Ok(Post("api/PFJRDApi/EditDelete", new { billtype = 1, djbh }));
            Assert.Equal(0m, Number("SELECT COUNT(*) FROM FTSQD"));
        }
    }
}
