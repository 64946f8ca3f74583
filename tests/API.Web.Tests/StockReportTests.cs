/*
 * Builds movements for one goods in C01: an audited receipt, two audited sales on either side of
 * qrrq, and one unaudited sale. It checks the stock summary by goods and by size up to qrrq. With
 * qr=1 only audited movements count, and with qr=0 the unaudited sale counts as well.
 */
using System.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// Stock summaries (VW_CKJXCMX) by goods and widened by size, up to a confirmation date
    /// </summary>
    public class StockReportTests : BillTest
    {
        [Fact]
        public void Stock_sums_the_movements_up_to_the_date_confirmed_or_all()
        {
            SeedCustomer();
            // Fills the goods attributes and their name tables, which the by-goods row shows by
            // name.
            Sql(@"UPDATE SHANGPIN SET BYZD3='P1', BYZD4='D1', BYZD5='J1', FJSX1='F1', BYZD8='2024';
                  UPDATE CANGKU SET QDDM='000';
                  INSERT INTO PINPAI (PPDM, PPMC) VALUES ('P1','自有'); INSERT INTO DALEI (DLDM, DLMC) VALUES ('D1','上衣');
                  INSERT INTO JIJIE (JJDM, JJMC) VALUES ('J1','冬'); INSERT INTO FJSX1 (SXDM, SXMC) VALUES ('F1','基本款');");
            AuditedPurchase(0, "2024-05-01", 10, 5);                                // 10 × S and 5 × M in on 05-01
            AuditedSale(0, "2024-05-10", 4, 0);                                      // 4 × S out
            AuditedSale(0, "2024-05-20", 0, 2);                                      // after the date
            var open = NewSale(0);                                                   // not audited: 10 × S and 5 × M
            open["form"]["RQ"] = "2024-05-10";
            Ok(Post("api/PFXHDApi/Edit", open));
            const string keys = "?qddm=000&usercode=admin&stocksbrowseanalyse=1&qrrq=2024-05-15";

            // Audited movements up to 05-15 give 15 in − 4 out = 11. The 05-20 sale and the
            // unaudited sale are left out.
            var confirmed = Ok(Get("api/ReportApi/GetSPKCHZTJ" + keys + "&qr=1"))["rows"].Single();
            Assert.Equal("总仓 自有 上衣 冬 2024 基本款 11", string.Join(" ", new[] { "CKMC", "PPMC", "DLMC", "JJMC", "SPNF", "SXMC1", "SL" }.Select(k => confirmed[k])));
            // With qr=0 the unaudited 15 pieces also count: 15 − 4 − 15 = −4.
            Assert.Equal(-4m, (decimal)Ok(Get("api/ReportApi/GetSPKCHZTJ" + keys + "&qr=0"))["summary"]["SL"]);
            var sizes = Ok(Get("api/ReportApi/GetSPKCHZTJOfKZ" + keys + "&qr=0"))["rows"].Single();
            // By size, S is 10 − 4 − 10 = −4 and M is 5 − 5 = 0.
            Assert.Equal(new[] { -4m, 0m, -4m }, new[] { "Col_1", "Col_2", "SL" }.Select(k => (decimal)sizes[k]));
            // with no date, the confirmed movements are SPKCB.SL (6 × S, 3 × M)
            var now = Ok(Get("api/ReportApi/GetSPKCHZTJOfKZ?qddm=000&usercode=admin&stocksbrowseanalyse=1&qr=1"))["rows"].Single();
            Assert.Equal(new[] { Stock("C01", "S"), Stock("C01", "M") }, new[] { "Col_1", "Col_2" }.Select(k => (decimal)now[k]));

            // With stocksbrowseanalyse=0, admin gets no rows.
            Assert.Empty(Ok(Get("api/ReportApi/GetSPKCHZTJOfKZ" + keys.Replace("stocksbrowseanalyse=1", "stocksbrowseanalyse=0")))["rows"]);
            // A query without usercode is refused.
            Refused(Get("api/ReportApi/GetSPKCHZTJ?qddm=000&stocksbrowseanalyse=1"), "对不起,缺少参数usercode");
        }
    }
}
