/*
 * Drives the purchase-order endpoints over HTTP and checks the database between calls. Each test
 * creates a bill with Edit and then reads it through the list, detail and by-goods queries. It
 * then executes the bill into a notice with EditJS, prints it and deletes it. Every later call
 * uses the bill number returned by the create call, so the steps must run in this order.
 */
using System;
using System.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// Purchase orders (JORDER, billtype 0) and return requests (JTSQD, billtype 1): create, read, execute into a
    /// notice, print, delete
    /// </summary>
    public class PurchaseOrderTests : BillTest
    {
        [Fact]
        public void An_order_is_created_read_executed_into_a_notice_printed_and_deleted()
        {
            SeedMasterRows();
            // The asserted DebtMoney of 200 matches this seeded balance row for G01: 300 − 100.
            Sql("INSERT INTO YSYF (DM, SFLX, FZXX, JE, JE1) VALUES ('G01','0','',300,100)");
            string djbh = (string)Ok(Post("api/JORDERApi/Edit", NewBill(0)))["DJBH"];
            Assert.Equal("JA1" + Today(1), djbh);

            var list = Ok(Get("api/JORDERApi/Get?billtype=0" + ListKeys + Date));
            Assert.Equal(djbh, (string)list["rows"].Single()["DJBH"]);
            // The summary amount of 750 over the 15 pieces counted by goods below comes to 50 a
            // piece.
            Assert.Equal(750m, (decimal)list["summary"]["JE"]);
            var details = Ok(Get("api/JORDERApi/GetDetails?billtype=0&dm1=G01&djbh=" + djbh));
            Assert.Equal(200m, (decimal)details["MainInfo"]["DebtMoney"]);
            Assert.Equal(new[] { "M", "S" }, details["DetailsOfGoods"].Single()["Details"].Select(d => (string)d["GG2DM"]));
            var byGoods = Ok(Get("api/JORDERApi/GetDetailsByGoods?billtype=0&ckdm=C01&djbh=" + djbh));
            Assert.Equal(15m, byGoods.Sum(r => (decimal)r["SL_2N"]));

            // Executing sizes S and M produces a notice under the next prefix, JA2. Its header
            // JE_2 and its S line are then read straight from JSEND and JSENDMX.
            Assert.Equal("JA2" + Today(1), (string)Ok(Post("api/JORDERApi/EditJS", Execute(0, djbh, "S", "M"))));
            Assert.Equal(200m, Number("SELECT JE_2 FROM JSEND WHERE LXDJ = @0", djbh));
            Assert.Equal(10m, Number("SELECT SL FROM JSENDMX WHERE GG2DM = 'S'"));

            Ok(Post("api/JORDERApi/EditPrint", new { billtype = 0, djbh, count = 2 }));
            Assert.Equal(2m, Number("SELECT BYZD9 FROM JORDER"));
            // A second new order takes Today(2), so the day's sequence has counted the first
            // order.
            Assert.Equal("JA1" + Today(2), (string)Ok(Post("api/JORDERApi/Edit", NewBill(0)))["DJBH"]);

            // A delete without djbh is refused with this message. The real delete then leaves no
            // lines for the bill.
            Refused(Post("api/JORDERApi/EditDelete", new { billtype = 0 }), "对不起,缺少参数djbh");
            Ok(Post("api/JORDERApi/EditDelete", new { billtype = 0, djbh }));
            Assert.Equal(0m, Number("SELECT COUNT(*) FROM JORDERMX WHERE DJBH = @0", djbh));
        }

        [Fact]
        public void A_return_request_is_executed_into_a_return_notice_and_an_approved_one_is_not_edited()
        {
            SeedMasterRows();
            string djbh = (string)Ok(Post("api/JORDERApi/Edit", NewBill(1)))["BILLNO"];
            Assert.Equal("JA4" + Today(1), djbh);
            Assert.Equal(15m, (decimal)Ok(Get("api/JORDERApi/GetDetails?billtype=1&djbh=" + djbh))["DetailsOfGoods"][0]["SL"]);
            Assert.Equal(2, Ok(Get("api/JORDERApi/GetDetailsByGoods?billtype=1&ckdm=C01&djbh=" + djbh)).Count());
            Assert.Equal(djbh, (string)Ok(Get("api/JORDERApi/Get?billtype=1" + ListKeys + Date))["rows"][0]["DJBH"]);

            Assert.Equal("JA5" + Today(1), (string)Ok(Post("api/JORDERApi/EditJS", Execute(1, djbh, "S", "M"))));
            Assert.Equal(15m, Number("SELECT SL FROM JTSND WHERE LXDJ = @0", djbh));
            Ok(Post("api/JORDERApi/EditPrint", new { billtype = 1, djbh, count = 1 }));

            Sql("UPDATE JTSQD SET JZ = '1'");
            Refused(Post("api/JORDERApi/Edit", new { form = new { BillType = 1, DJBH = djbh, BZ = "x" } }), "对不起,该单据已审批不能重复操作");
            Ok(Post("api/JORDERApi/EditDelete", new { billtype = 1, djbh }));
            Assert.Equal(0m, Number("SELECT COUNT(*) FROM JTSQD"));
        }
    }
}
