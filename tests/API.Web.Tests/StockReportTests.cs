using System.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// J31: stock summaries (VW_CKJXCMX) by goods and widened by size, up to a confirmation date
    /// </summary>
    public class StockReportTests : BillTest
    {
        [Fact]
        public void Stock_sums_the_movements_up_to_the_date_confirmed_or_all()
        {
            SeedMasterRows();
            Sql(@"UPDATE SHANGPIN SET BYZD3='P1', BYZD4='D1', BYZD5='J1', FJSX1='F1', BYZD8='2024';
                  UPDATE CANGKU SET QDDM='000';
                  INSERT INTO PINPAI (PPDM, PPMC) VALUES ('P1','自有'); INSERT INTO DALEI (DLDM, DLMC) VALUES ('D1','上衣');
                  INSERT INTO JIJIE (JJDM, JJMC) VALUES ('J1','冬'); INSERT INTO FJSX1 (SXDM, SXMC) VALUES ('F1','基本款');
                  INSERT INTO VW_CKJXCMX (CKDM, SPDM, GG1DM, GG2DM, SL, QR, QRRQ) VALUES ('C01','SP1','01','S',20,'1','2024-05-01'),
                    ('C01','SP1','01','S',-8,'1','2024-05-10'),('C01','SP1','01','M',20,'1','2024-05-01'),
                    ('C01','SP1','01','M',-5,'0','2024-05-10'),('C01','SP1','01','M',3,'1','2024-05-20');");
            const string keys = "?qddm=000&usercode=admin&stocksbrowseanalyse=1&qrrq=2024-05-15";

            var confirmed = Ok(Get("api/ReportApi/GetSPKCHZTJ" + keys + "&qr=1"))["rows"].Single();
            Assert.Equal("总仓 自有 上衣 冬 2024 基本款 32", string.Join(" ", new[] { "CKMC", "PPMC", "DLMC", "JJMC", "SPNF", "SXMC1", "SL" }.Select(k => confirmed[k])));
            Assert.Equal(27m, (decimal)Ok(Get("api/ReportApi/GetSPKCHZTJ" + keys))["summary"]["SL"]);
            var sizes = Ok(Get("api/ReportApi/GetSPKCHZTJOfKZ" + keys))["rows"].Single();
            Assert.Equal(new[] { 12m, 15m, 27m }, new[] { "Col_1", "Col_2", "SL" }.Select(k => (decimal)sizes[k]));

            Assert.Empty(Ok(Get("api/ReportApi/GetSPKCHZTJOfKZ" + keys.Replace("stocksbrowseanalyse=1", "stocksbrowseanalyse=0")))["rows"]);
            Refused(Get("api/ReportApi/GetSPKCHZTJ?qddm=000&stocksbrowseanalyse=1"), "对不起,缺少参数usercode");
        }
    }
}
