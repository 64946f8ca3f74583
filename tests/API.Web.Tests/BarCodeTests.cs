using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// A scanned barcode gives goods, colour, size and the price for the customer
    /// </summary>
    public class BarCodeTests : JobTest
    {
        [Fact]
        public void A_barcode_gives_goods_colour_size_and_the_customers_price()
        {
            Sql(@"INSERT INTO SHANGPIN (SPDM, BZSJ, SJ1, BYZD1) VALUES ('A1',100,90,'0'),('B1',50,50,'1');
                  INSERT INTO TMDZB (SPTM, SPDM, GG1DM, GG2DM) VALUES ('6901','A1','01','S'),('6902','B1','02','M');
                  INSERT INTO KEHU (KHDM, ZK) VALUES ('K1',0.8);");

            // no price kind: the standard price BZSJ, less the customer's discount
            var info = Get("api/BarCodeApi/GetInfo?barcode=6901&qddm=000&khdm=K1")["Data"];
            // Barcode 6901 maps to goods A1, colour 01 and size S; joining the three codes checks
            // them in one assertion.
            Assert.Equal("A1|01|S", info["Goods"]["SpuKcDm"] + "|" + info["Goods"]["SkuKcDm"] + "|" + info["Goods"]["GGDM"]);
            Assert.Equal(100m, (decimal)info["Details"]["CKJ"]);
            // 80 = BZSJ 100 × K1's ZK 0.8. With price kind 5 the same rate gives SJ1 90 × 0.8 =
            // 72.
            Assert.Equal(80m, (decimal)info["Details"]["DJ"]);

            // price kind 5 = SJ1; a special-price item (BYZD1 = 1) keeps its price
            Assert.Equal(72m, (decimal)Get("api/BarCodeApi/GetInfo?barcode=6901&qddm=000&khdm=K1&pricekind=5&rebate=1&adjustprice=0")["Data"]["Details"]["DJ"]);
            // B1 has BYZD1 '1', so the 0.8 rate is not applied and 50 stays 50.
            Assert.Equal(50m, (decimal)Get("api/BarCodeApi/GetInfo?barcode=6902&qddm=000&khdm=K1")["Data"]["Details"]["DJ"]);

            Assert.Equal("商品条码无效", (string)Get("api/BarCodeApi/GetInfo?barcode=999&qddm=000&khdm=K1")["Msg"]);
            Assert.Equal("对不起,缺少参数khdm", (string)Get("api/BarCodeApi/GetInfo?barcode=6901&qddm=000")["Msg"]);
        }
    }
}
