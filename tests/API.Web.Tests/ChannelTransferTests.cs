/*
 * Takes one transfer and one return through QDDBDApi: save, ship out, receive, then last price,
 * latest sale, print and delete. Move sends a header-only Edit whose YS and SH flags choose the
 * step. Stock reads SPKCB, where SL is the quantity on hand and SL2 the quantity in transit to the
 * receiving warehouse.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// Channel transfer bills (QDDBD, billtype 0) and channel return bills (QDTHD, billtype 1) through QDDBDApi:
    /// ship out (YS: stock leaves, in transit to the receiver, receivable), receive in (SH), last price, print, delete
    /// </summary>
    public class ChannelTransferTests : BillTest
    {
        /// <summary>
        /// A header-only Edit body: ys 1 with sh 0 ships out, and ys 1 with sh 1 receives.
        /// </summary>
        private static object Move(int billType, string djbh, int ys, int sh)
        {
            var form = new { BillType = billType, DJBH = djbh, QDDM = "000", QYDM = "01", DM1 = "C02", DM1_1 = "000", DM2 = "C01", DM2_1 = "000", SL = 15, JE = 750, YS = ys, SH = sh, YSR = "admin", YSRQ = Date };
            return new { form };
        }

        [Fact]
        public void A_transfer_ships_out_with_its_receivable_and_arrives_when_received()
        {
            SeedTransferRows();
            // C01 holds 20 of each size, which bounds what the transfer can ship.
            Sql("INSERT INTO SPKCB (CKDM, KWDM, SPDM, GG1DM, GG2DM, SL, SL1, SL2) VALUES ('C01','000','SP1','01','S',20,0,0),('C01','000','SP1','01','M',20,0,0);"
                + "INSERT INTO ZXMAIN (ID, FLAG16) VALUES (3,'1'); INSERT INTO MAIN2 (ID, FLAG17) VALUES (0,'1');");
            var tooMany = NewTransfer(0);
            tooMany["list"]["inserted"][0]["SL"] = 30;
            // 30 × S against 20 in C01 is refused with error code 1002 instead of being saved.
            Assert.Equal("1002", (string)Post("api/QDDBDApi/Edit", tooMany)["Data"]["errorcode"]);
            string djbh = (string)Ok(Post("api/QDDBDApi/Edit", NewTransfer(0)))["djbh"];
            // The first transfer of the day is numbered DA3 followed by Today(1).
            Assert.Equal("DA3" + Today(1), djbh);
            Assert.Equal(15m, (decimal)Ok(Get("api/QDDBDApi/GetDetails?billtype=0&djbh=" + djbh))["DetailsOfGoods"][0]["SL"]);

            // Shipping out answers the bill's 750 as the receiver's debt.
            Assert.Equal(750m, (decimal)Ok(Post("api/QDDBDApi/Edit", Move(0, djbh, 1, 0)))["debtMoney"]);
            // For S: C01 goes from 20 to 10, while C02 has 0 on hand and 10 in SL2.
            Assert.Equal(new[] { 10m, 0m, 10m }, new[] { Stock("C01", "S"), Stock("C02", "S"), Stock("C02", "S", "SL2") });
            Assert.Equal(750m, Number("SELECT JE FROM XHJSD WHERE YDJH = @0 AND JZ = '1'", djbh));
            // The same ship step is refused the second time.
            Refused(Post("api/QDDBDApi/Edit", Move(0, djbh, 1, 0)), "对不起,该单据已出库不能重复操作");

            Ok(Post("api/QDDBDApi/Edit", Move(0, djbh, 1, 1)));
            // Receiving moves the 10 in C02 from SL2 to SL.
            Assert.Equal(new[] { 10m, 10m, 0m }, new[] { Stock("C01", "S"), Stock("C02", "S"), Stock("C02", "S", "SL2") });
            Refused(Post("api/QDDBDApi/Edit", Move(0, djbh, 1, 1)), "对不起,该单据已入库不能重复操作");

            Assert.Equal(50m, (decimal)Ok(Get("api/QDDBDApi/GetLatestPrice?qddm=000&khdm=C02&spdm=SP1")));
            Assert.Equal(15m, (decimal)Ok(Get("api/QDDBDApi/GetLatestSale?qddm=000&khdm=C02&spdm=SP1"))["SL"]);
            Refused(Get("api/QDDBDApi/GetLatestSale?qddm=000&spdm=SP1"), "对不起,缺少参数khdm");
            Ok(Post("api/QDDBDApi/EditPrint", new { billtype = 0, djbh, count = 2 }));
            // The print count of 2 is stored in BYZD9.
            Assert.Equal(2m, Number("SELECT BYZD9 FROM QDDBD"));
            Ok(Post("api/QDDBDApi/EditDelete", new { billtype = 0, djbh }));
            Assert.Equal(0m, Number("SELECT COUNT(*) FROM QDDBDMX"));
        }

        [Fact]
        public void A_return_ships_back_from_the_shop_and_takes_back_the_receivable()
        {
            SeedTransferRows();
            // C02 holds the return's 10 S and 5 M, and the receivable of 000 starts at 1000.
            Sql("INSERT INTO SPKCB (CKDM, KWDM, SPDM, GG1DM, GG2DM, SL, SL1, SL2) VALUES ('C02','000','SP1','01','S',10,0,0),('C02','000','SP1','01','M',5,0,0);"
                + "INSERT INTO YSYF (DM, SFLX, FZXX, JE, JE1) VALUES ('000','1','',1000,0)");
            string djbh = (string)Ok(Post("api/QDDBDApi/Edit", NewTransfer(1)))["djbh"];
            Assert.Equal("DA6" + Today(1), djbh);
            // The return's goods line holds its sizes in Details, two of them here.
            Assert.Equal(2, ((JArray)Ok(Get("api/QDDBDApi/GetDetails?billtype=1&djbh=" + djbh))["DetailsOfGoods"][0]["Details"]).Count);

            // Shipping the return takes its 750 off the receivable: 1000 - 750 = 250.
            Assert.Equal(250m, (decimal)Ok(Post("api/QDDBDApi/Edit", Move(1, djbh, 1, 0)))["debtMoney"]);
            // C02's S goes from 10 to 0, and C01 holds 10 in SL2 until the return is received.
            Assert.Equal(new[] { 0m, 10m }, new[] { Stock("C02", "S"), Stock("C01", "S", "SL2") });
            Ok(Post("api/QDDBDApi/Edit", Move(1, djbh, 1, 1)));
            Assert.Equal(new[] { 10m, 0m }, new[] { Stock("C01", "S"), Stock("C01", "S", "SL2") });

            Ok(Post("api/QDDBDApi/EditPrint", new { billtype = 1, djbh, count = 1 }));
            Ok(Post("api/QDDBDApi/EditDelete", new { billtype = 1, djbh }));
            Assert.Equal(0m, Number("SELECT COUNT(*) FROM QDTHD"));
        }
    }
}
