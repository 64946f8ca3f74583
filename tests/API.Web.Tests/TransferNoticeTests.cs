/*
 * Runs transfer notices and transfer-return notices through the DSEND endpoints with create, list,
 * detail and by-goods reads. A transfer notice is then audited, which reserves stock in C01, and a
 * second audit is refused. The notice is executed into a channel transfer bill, printed and
 * deleted. A return notice is executed into a channel return bill. Each step uses the bill number
 * from the create call.
 */
using System.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// Transfer notices (DSEND, billtype 0) and transfer-return notices (DTSND, billtype 1): create, read, audit
    /// (stock reserved in the sending warehouse), execute into a channel transfer or return bill (QDDBD / QDTHD), print, delete
    /// </summary>
    public class TransferNoticeTests : BillTest
    {
        /// <summary>
        /// List filters shared by both tests, with Date appended at each call.
        /// </summary>
        private const string Keys = "&allstocks=1&allcustomers=1" + ListKeys;

        [Fact]
        public void A_notice_is_audited_executed_into_a_channel_transfer_printed_and_deleted()
        {
            SeedTransferRows();
            // C02's balance row (300 − 100) gives the asserted DebtMoney of 200. C01 starts with
            // 20 S and 20 M and nothing reserved in SL1.
            Sql("INSERT INTO YSYF (DM, SFLX, FZXX, JE, JE1) VALUES ('C02','1','',300,100);"
                + "INSERT INTO SPKCB (CKDM, KWDM, SPDM, GG1DM, GG2DM, SL, SL1) VALUES ('C01','000','SP1','01','S',20,0),('C01','000','SP1','01','M',20,0)");
            string djbh = (string)Ok(Post("api/DSENDApi/Edit", NewTransfer(0)))["DJBH"];
            Assert.Equal("DA2" + Today(1), djbh);
            Assert.Equal(djbh, (string)Ok(Get("api/DSENDApi/Get?billtype=0" + Keys + Date))["rows"].Single()["DJBH"]);
            Assert.Equal(200m, (decimal)Ok(Get("api/DSENDApi/GetDetails?billtype=0&dm1=C02&djbh=" + djbh))["MainInfo"]["DebtMoney"]);
            // SL_1 of 40 matches the 20 + 20 pieces seeded in C01.
            Assert.Equal(40m, (decimal)Ok(Get("api/DSENDApi/GetDetailsByGoods?billtype=0&ckdm=C01&djbh=" + djbh)).Single()["SL_1"]);

            var audit = new { form = new { BillType = 0, DJBH = djbh, DM2 = "C01", DM2_1 = "000", YS = 1, JZ = 0, YSR = "admin", YSRQ = Date } };
            Ok(Post("api/DSENDApi/Edit", audit));
            // The audit reserves the notice's pieces in SL1: 10 S and 5 M.
            Assert.Equal(new[] { 10m, 5m }, new[] { "S", "M" }.Select(size => Stock("C01", size, "SL1")));
            Assert.Equal("1", (string)Value("SELECT JZ FROM DSEND"));
            // Sending the same audit body again is refused once JZ is 1.
            Refused(Post("api/DSENDApi/Edit", audit), "对不起,该单据已审核不能重复操作");

            // The executed bill is found by its warehouses and 15 pieces, and it points back to
            // the notice through BYZD3.
            Assert.Equal("DA3" + Today(1), (string)Ok(Post("api/DSENDApi/EditJS", Execute(0, djbh, "S"))));
            Assert.Equal(djbh, (string)Value("SELECT BYZD3 FROM QDDBD WHERE DM1 = 'C02' AND DM2 = 'C01' AND SL = 15"));
            Ok(Post("api/DSENDApi/EditPrint", new { billtype = 0, djbh, count = 1 }));
            Ok(Post("api/DSENDApi/EditDelete", new { billtype = 0, djbh }));
            Assert.Equal(0m, Number("SELECT COUNT(*) FROM DSENDMX"));
        }

        [Fact]
        public void A_return_notice_is_executed_into_a_channel_return_bill()
        {
            SeedTransferRows();
            // The return notice's create response returns the number under BillNo, not DJBH.
            string djbh = (string)Ok(Post("api/DSENDApi/Edit", NewTransfer(1)))["BillNo"];
            Assert.Equal("DA5" + Today(1), djbh);
            Assert.Equal(djbh, (string)Ok(Get("api/DSENDApi/Get?billtype=1" + Keys + Date))["rows"].Single()["DJBH"]);
            Assert.Equal(15m, (decimal)Ok(Get("api/DSENDApi/GetDetails?billtype=1&djbh=" + djbh))["DetailsOfGoods"][0]["SL"]);
            Assert.Equal(15m, (decimal)Ok(Get("api/DSENDApi/GetDetailsByGoods?billtype=1&ckdm=C01&djbh=" + djbh)).Single()["SL"]);

            Assert.Equal("DA6" + Today(1), (string)Ok(Post("api/DSENDApi/EditJS", Execute(1, djbh, "S"))));
            // All lines of the DA6 return bill sum to the notice's 15 pieces.
            Assert.Equal(15m, Number("SELECT SUM(SL) FROM QDTHDMX WHERE DJBH = @0", "DA6" + Today(1)));
            Ok(Post("api/DSENDApi/EditPrint", new { billtype = 1, djbh, count = 3 }));
            Assert.Equal(3m, Number("SELECT BYZD9 FROM DTSND"));
            // A delete without djbh is refused before the real delete runs.
            Refused(Post("api/DSENDApi/EditDelete", new { billtype = 1 }), "对不起,缺少参数djbh");
            Ok(Post("api/DSENDApi/EditDelete", new { billtype = 1, djbh }));
            Assert.Equal(0m, Number("SELECT COUNT(*) FROM DTSND"));
        }
    }
}
