/*
 * Runs transfer orders and transfer-return requests through the DBJRD endpoints with create, list,
 * detail and by-goods reads. Each bill is then executed into a transfer notice or a return notice,
 * printed and deleted. An edit is refused once a return request is approved. The by-goods SLL
 * value is read again after execution, so the order of calls is part of what is checked.
 */
using System.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// Transfer orders (DBJRD, billtype 0) and transfer-return requests (DTSQD, billtype 1): create, read, execute
    /// into a transfer notice (DSEND / DTSND), print, delete
    /// </summary>
    public class TransferOrderTests : BillTest
    {
        /// <summary>
        /// List filters shared by both tests, with Date appended at each call.
        /// </summary>
        private const string Keys = "&allstocks=1" + ListKeys;

        [Fact]
        public void An_order_is_created_read_executed_into_a_notice_printed_and_deleted()
        {
            SeedTransferRows();
            // C01 holds 7 S with 2 already reserved. C02's balance of 300 − 100 gives the detail's
            // value of 200.
            Sql("INSERT INTO YSYF (DM, SFLX, FZXX, JE, JE1) VALUES ('C02','1','',300,100);"
                + "INSERT INTO SPKCB (CKDM, KWDM, SPDM, GG1DM, GG2DM, SL, SL1) VALUES ('C01','000','SP1','01','S',7,2)");
            // The transfer order's create response returns the number under billNo, while the
            // return request's uses DJBH.
            string djbh = (string)Ok(Post("api/DBJRDApi/Edit", NewTransfer(0)))["billNo"];
            Assert.Equal("DA1" + Today(1), djbh);

            var row = Ok(Get("api/DBJRDApi/Get?billtype=0" + Keys + Date))["rows"].Single();
            Assert.Equal(new[] { djbh, "一号店", "总仓" }, new[] { "DJBH", "DRCKMC", "DCCKMC" }.Select(k => (string)row[k]));
            var details = Ok(Get("api/DBJRDApi/GetDetails?billtype=0&dm1=C02&djbh=" + djbh));
            // For this endpoint MainInfo is the debt value itself, not an object.
            Assert.Equal(200m, (decimal)details["MainInfo"]);
            Assert.Equal(15m, (decimal)details["DetailsOfGoods"].Single()["SL"]);
            var small = Ok(Get("api/DBJRDApi/GetDetailsByGoods?billtype=0&ckdm=C01&djbh=" + djbh)).Single(r => (string)r["GG2DM"] == "S");
            // C01 holds 7 S, of which 7 − 2 reserved = 5 are free. The order asks for 10 S.
            Assert.Equal(new[] { 7m, 5m, 10m }, new[] { "SL_3", "SL_3N", "SL_2N" }.Select(k => (decimal)small[k]));

            // Executing without ckdm is refused.
            Refused(Post("api/DBJRDApi/EditJS", new { billtype = 0, djbh, gentype = 2, username = "admin" }), "对不起,缺少参数ckdm");
            // This response is read from Data directly, not through Ok.
            Assert.Equal("DA2" + Today(1), (string)Post("api/DBJRDApi/EditJS", Execute(0, djbh, "S", "M"))["Data"]);
            Assert.Equal(200m, Number("SELECT JE_2 FROM DSEND WHERE LXDJ = @0 AND DM1 = 'C02' AND DM2 = 'C01'", djbh));
            Assert.Equal(15m, Number("SELECT SL FROM DSEND"));
            // After execution, SLL on the first by-goods row reads 1.
            Assert.Equal(1m, (decimal)Ok(Get("api/DBJRDApi/GetDetailsByGoods?billtype=0&ckdm=C01&djbh=" + djbh))[0]["SLL"]);

            Ok(Post("api/DBJRDApi/EditPrint", new { billtype = 0, djbh, count = 2 }));
            Assert.Equal(2m, Number("SELECT BYZD9 FROM DBJRD"));
            Ok(Post("api/DBJRDApi/EditDelete", new { billtype = 0, djbh }));
            Assert.Equal(0m, Number("SELECT COUNT(*) FROM DBJRDMX"));
        }

        [Fact]
        public void A_return_request_keeps_its_bill_number_on_its_lines_and_an_approved_one_is_not_edited()
        {
            SeedTransferRows();
            string djbh = (string)Ok(Post("api/DBJRDApi/Edit", NewTransfer(1)))["DJBH"];
            Assert.Equal("DA4" + Today(1), djbh);
            // Both lines of the return request carry its bill number.
            Assert.Equal(2m, Number("SELECT COUNT(*) FROM DTSQDMX WHERE DJBH = @0", djbh));
            Assert.Equal(djbh, (string)Ok(Get("api/DBJRDApi/Get?billtype=1" + Keys + Date))["rows"].Single()["DJBH"]);
            Assert.Equal(2, Ok(Get("api/DBJRDApi/GetDetails?billtype=1&djbh=" + djbh))["DetailsOfGoods"][0]["Details"].Count());

            Assert.Equal("JA2" + Today(1), (string)Ok(Post("api/DBJRDApi/EditJS", Execute(1, djbh, "S", "M"))));
            Assert.Equal(15m, Number("SELECT SL FROM DTSND WHERE LXDJ = @0", djbh));
            Assert.Equal(1m, (decimal)Ok(Get("api/DBJRDApi/GetDetailsByGoods?billtype=1&ckdm=C01&djbh=" + djbh))[0]["SLL"]);
            Ok(Post("api/DBJRDApi/EditPrint", new { billtype = 1, djbh, count = 1 }));

            // Once JZ is 1 the request counts as approved and an edit is refused, yet the delete
            // still succeeds.
            Sql("UPDATE DTSQD SET JZ = '1'");
            Refused(Post("api/DBJRDApi/Edit", new { form = new { BillType = 1, DJBH = djbh, BZ = "x" } }), "对不起,该单据已审批不能重复操作");
            Ok(Post("api/DBJRDApi/EditDelete", new { billtype = 1, djbh }));
            Assert.Equal(0m, Number("SELECT COUNT(*) FROM DTSQD"));
        }
    }
}
