/*
 * Seeds one linked set of master rows and checks that each GetDifference endpoint, asked from
 * timestamp 0, returns the first row with its details merged in. For goods that means supplier,
 * colour name, size and picture; for suppliers, the name and brand link; for customers, a value
 * from their attachment row.
 */
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// Difference downloads of goods (with colours, sizes, supplier and picture), suppliers, their brands and customers
    /// </summary>
    public class MasterDataDifferenceTests : JobTest
    {
        [Fact]
        public void Goods_suppliers_and_customers_download_with_their_details()
        {
            // Rows are linked by key: A1 has colour 01, size S, supplier G1 through SHANGPIN_A and
            // one picture; G1 carries brand P1, and customer K1 has an attachment row.
            Sql(@"INSERT INTO GUIGE1 (GGDM, GGMC) VALUES ('01','红');
                  INSERT INTO GUIGE2 (GGDM, GGMC, GGWZ2) VALUES ('S','小',1);
                  INSERT INTO SHANGPIN (SPDM, SPMC, BZSJ) VALUES ('A1','衬衫',100);
                  INSERT INTO SPGG1 (SPDM, GGDM) VALUES ('A1','01');
                  INSERT INTO SPGG2 (SPDM, GGDM) VALUES ('A1','S');
                  INSERT INTO SHANGPIN_A (SPDM, GHSDM) VALUES ('A1','G1');
                  INSERT INTO SPTPK (SPDM, NAME) VALUES ('A1','front');
                  INSERT INTO GONGHUOSHANG (GHSDM, GHSMC) VALUES ('G1','华联');
                  INSERT INTO GHSPP (GHSDM, PPDM) VALUES ('G1','P1');
                  INSERT INTO KEHU (KHDM, KHMC) VALUES ('K1','客户一');
                  INSERT INTO KHATTACH (KHDM, BYZD6) VALUES ('K1','C01');");

            // Timestamp 0 asks for every row; [0] is the only goods seeded.
            var goods = Get("api/ShangPinApi/GetDifference?lasttimestamp=0")["Data"]["rows"][0];
            Assert.Equal("G1", (string)goods["GHSDM"]);
            Assert.Equal("红", (string)goods["Color"][0]["GG1MC"]);
            Assert.Equal("S", (string)goods["Size"][0]["GG2DM"]);
            // The picture row stores NAME "front" without an extension, and the download reports
            // it as "front.jpg".
            Assert.Equal("front.jpg", (string)goods["PIC"]);
            Assert.Equal("华联", (string)Get("api/SupplierApi/GetDifference?lasttimestamp=0")["Data"]["rows"][0]["GHSMC"]);
            Assert.Equal("P1", (string)Get("api/SupplierApi/GetDifferenceOfGHSPP?lasttimestamp=0")["Data"]["rows"][0]["PPDM"]);
            // MRFHCK comes from KHATTACH.BYZD6 of the same customer.
            Assert.Equal("C01", (string)Get("api/KeHuApi/GetDifference?lasttimestamp=0")["Data"]["rows"][0]["MRFHCK"]);
        }
    }
}
