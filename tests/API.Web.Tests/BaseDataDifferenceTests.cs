/*
 * Seeds base-data tables with Sql, calls the difference-download endpoints through Get and checks
 * the codes of the rows they answer. The first test takes the largest LastTimeStamp of a full
 * download (lasttimestamp=0) as the client's stamp, then expects only the row updated after it.
 * The other tests check paging with its total, and that each dimension and attribute endpoint
 * answers the row inserted for it.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// Difference downloads of the base data (rows changed after the client's last stamp)
    /// </summary>
    public class BaseDataDifferenceTests : JobTest
    {
        /// <summary>
        /// Asserts RetType "success" before reading Data.rows, so a refused call fails on its
        /// RetType rather than on its rows; returns the column's values in the answer's order.
        /// </summary>
        private static string[] Codes(JObject answer, string column)
        {
            Assert.Equal("success", (string)answer["RetType"]);
            return answer["Data"]["rows"].Select(r => (string)r[column]).ToArray();
        }

        [Fact]
        public void Difference_download_returns_only_rows_changed_after_the_stamp()
        {
            Sql("INSERT INTO QUYU (QYDM, QYMC) VALUES ('01','华东'),('02','华南'),('03','华北')");
            var all = Get("api/QuYuApi/GetDifference?lasttimestamp=0");
            Assert.Equal(new[] { "01", "02", "03" }, Codes(all, "QYDM"));
            // Row 02 is expected alone for this stamp. The row holding the largest stamp is
            // therefore not returned again, so the comparison is strictly after the stamp.
            long stamp = all["Data"]["rows"].Max(r => (long)r["LastTimeStamp"]);

            Sql("UPDATE QUYU SET QYMC='华南区' WHERE QYDM='02'");
            var changed = Get("api/QuYuApi/GetDifference?lasttimestamp=" + stamp);
            Assert.Equal(new[] { "02" }, Codes(changed, "QYDM"));
            Assert.Equal("华南区", (string)changed["Data"]["rows"][0]["QYMC"]);
            // An empty answer for stamp + 1 means the update's stamp is expected to be at most one
            // above the old largest stamp.
            Assert.Empty(Codes(Get("api/QuYuApi/GetDifference?lasttimestamp=" + (stamp + 1)), "QYDM"));
        }

        [Fact]
        public void A_page_of_the_download_comes_with_the_total()
        {
            Sql("INSERT INTO QUDAO (QDDM, QDMC, QYDM) VALUES ('000','总部','01'),('001','一店','01'),('002','二店','01')");
            // Three rows with two per page: page 1 holds 000 and 001, and page 2 holds only 002,
            // while total still counts all 3.
            var page = Get("api/QuDaoApi/GetDifference?lasttimestamp=0&page=2&rows=2");
            Assert.Equal(new[] { "002" }, Codes(page, "QDDM"));
            Assert.Equal(3, (int)page["Data"]["total"]);
        }

        [Fact]
        public void Every_dimension_download_answers_its_rows()
        {
            Sql(@"INSERT INTO GUIGE1 (GGDM, GGMC) VALUES ('01','红');
                  INSERT INTO GROUP1 (GPDM, GPMC) VALUES ('G1','常用色');
                  INSERT INTO GPGG1 (GPDM, GGDM) VALUES ('G1','01');
                  INSERT INTO GUIGE2 (GGDM, GGMC, GGWZ1, GGWZ2) VALUES ('S','小码',1,1);
                  INSERT INTO GROUP2 (GPDM, GPMC) VALUES ('Z1','尺码组');
                  INSERT INTO GPGG2 (GPDM, GGDM) VALUES ('Z1','S');
                  INSERT INTO DANWEI (DWDM, DWMC) VALUES ('J','件');
                  INSERT INTO CANGKU (CKDM, CKMC) VALUES ('C01','总仓');
                  INSERT INTO KUWEI (KWDM, KWMC) VALUES ('000','默认库位');
                  INSERT INTO CKKW (CKDM, KWDM) VALUES ('C01','000');");

            Assert.Equal(new[] { "01" }, Codes(Get("api/ColorApi/GetDifferenceForColor?lasttimestamp=0"), "GGDM"));
            var colorGroups = Get("api/ColorApi/GetDifferenceForGroup?lasttimestamp=0");
            Assert.Equal(new[] { "G1" }, Codes(colorGroups, "GPDM"));
            // A group row carries its members from GPGG1 in Details.
            Assert.Equal("01", (string)colorGroups["Data"]["rows"][0]["Details"][0]["GGDM"]);
            Assert.Equal(new[] { "S" }, Codes(Get("api/SizeApi/GetDifferenceForSize?lasttimestamp=0"), "GGDM"));
            var sizeGroups = Get("api/SizeApi/GetDifferenceForGroup?lasttimestamp=0");
            Assert.Equal("S", (string)sizeGroups["Data"]["rows"][0]["Details"][0]["GGDM"]);
            Assert.Equal(new[] { "J" }, Codes(Get("api/DanWeiApi/GetDifferenceForDanWei?lasttimestamp=0"), "DWDM"));
            Assert.Equal(new[] { "C01" }, Codes(Get("api/CangKuApi/GetDifference?lasttimestamp=0"), "CKDM"));
            // This endpoint is called without lasttimestamp.
            var bins = Get("api/CangKuApi/GetKWDifference");
            Assert.Equal("默认库位", (string)bins["Data"]["rows"][0]["KWMC"]);
        }

        [Fact]
        public void Every_attribute_download_answers_its_rows()
        {
            Sql("INSERT INTO PINPAI (PPDM, PPMC) VALUES ('P1','品牌一')");
            Sql("INSERT INTO DALEI (DLDM, DLMC) VALUES ('D1','上衣')");
            Sql("INSERT INTO JIJIE (JJDM, JJMC) VALUES ('J1','春季')");
            Assert.Equal(new[] { "P1" }, Codes(Get("api/FJSXApi/GetDifferenceForPINPAI?lasttimestamp=0"), "PPDM"));
            Assert.Equal(new[] { "D1" }, Codes(Get("api/FJSXApi/GetDifferenceForDALEI?lasttimestamp=0"), "DLDM"));
            Assert.Equal(new[] { "J1" }, Codes(Get("api/FJSXApi/GetDifferenceForJIJIE?lasttimestamp=0"), "JJDM"));
            // Tables FJSX1 to FJSX16 and their endpoints are named from n, and each insert passes
            // its code and name as the parameters @0 and @1.
            for (int n = 1; n <= 16; n++)
            {
                Sql("INSERT INTO FJSX" + n + " (SXDM, SXMC) VALUES (@0, @1)", "A" + n, "属性" + n);
                Assert.Equal(new[] { "A" + n }, Codes(Get("api/FJSXApi/GetDifferenceForFJSX" + n + "?lasttimestamp=0"), "SXDM"));
            }
        }
    }
}
