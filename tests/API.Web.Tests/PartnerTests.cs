/*
 * Adds customers and suppliers through their Edit endpoints with automatic codes and checks what
 * is derived from the name: pinyin initials as ZJF, and for a shop customer a warehouse and bin.
 * The lists are then filtered by the user's areas, customers and the all-areas and all-customers
 * or all-vendors flags. Duplicates by name or code are refused.
 */
using System.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// Customers and suppliers, browsed and maintained from the app
    /// </summary>
    public class PartnerTests : JobTest
    {
        /// <summary>
        /// User u1 may see area 01 and only a customer coded X, which the area and customer filters
        /// below depend on.
        /// </summary>
        private const string Places = @"INSERT INTO QUYU (QYDM, QYMC) VALUES ('01','华东'),('02','华南');
            INSERT INTO QUDAO (QDDM, QDMC) VALUES ('000','总部'); INSERT INTO KHLB (LBDM, LBMC) VALUES ('000','默认');
            INSERT INTO GHSLB (LBDM, LBMC) VALUES ('000','默认'); INSERT INTO KUWEI (KWDM, KWMC) VALUES ('000','默认库位');
            INSERT INTO USERQY (USERID, QYDM) VALUES ('u1','01'); INSERT INTO USERKH (USERID, KHDM) VALUES ('u1','X');";

        [Fact]
        public void A_new_shop_customer_gets_code_pinyin_warehouse_and_bin()
        {
            Sql(Places);
            // XZDM "2" is the kind of customer that gets its own warehouse, according to the name
            // and assertions of this test.
            var shop = new { KHDM = "", KHMC = "张三服饰", IsNew = 1, AutoCodeFlag = 1, XZDM = "2", QYDM = "01", QDDM = "000", LBDM = "000", ZK = 0.9 };
            var saved = Post("api/KeHuApi/Edit", new { form = shop });
            // The automatic code is six digits, 000001. ZJF is the initials of the pinyin of 张三服饰
            // (Zhang San Fu Shi), "ZSFS".
            Assert.Equal("000001|ZSFS", saved["Data"]["Key"] + "|" + saved["Data"]["ZJF"]);
            // The same body again is refused by name, not by code, since the code is generated
            // anew.
            Assert.Contains("名称:张三服饰 已存在", (string)Post("api/KeHuApi/Edit", new { form = shop })["Msg"]);

            // ZDCKMC equal to the customer's name shows a warehouse was made under the shop's
            // name.
            var customer = Get("api/KeHuApi/Get?qddm=000&usercode=u1&allareas=0&allcustomers=1&customerextend=ZSFS")["Data"]["rows"].Single();
            Assert.Equal("张三服饰", (string)customer["ZDCKMC"]);
            // The warehouse shares the customer's code 000001, and its bin appears in the bin
            // difference download.
            Assert.Equal("000001", (string)Get("api/CangKuApi/GetKWDifference")["Data"]["rows"].Single()["CKDM"]);
            // With allcustomers 0 only USERKH customers count, and u1 has only X, so the list is
            // empty.
            Assert.Empty(Get("api/KeHuApi/Get?qddm=000&usercode=u1&allareas=1&allcustomers=0")["Data"]["rows"]);
            // allcustomers is required; leaving it out gives an error message instead of an
            // unfiltered list.
            Assert.Equal("对不起,缺少参数allcustomers", (string)Get("api/KeHuApi/Get?qddm=000&usercode=u1&allareas=1")["Msg"]);
        }

        [Fact]
        public void Suppliers_are_added_changed_and_listed_by_the_users_areas()
        {
            Sql(Places);
            var saved = Post("api/SupplierApi/Edit", new { form = new { GHSDM = "", GHSMC = "华联纺织", IsNew = 1, AutoCodeFlag = 1, QYDM = "01", QDDM = "000" } });
            // The supplier serial has four digits, unlike the customer's six.
            Assert.Equal("0001", (string)saved["Data"]);
            var south = new { GHSDM = "G9", GHSMC = "南方", IsNew = 1, AutoCodeFlag = 0, QYDM = "02", QDDM = "000" };
            Assert.Equal("success", (string)Post("api/SupplierApi/Edit", new { form = south })["RetType"]);
            // The same fixed code G9 a second time is refused by code.
            Assert.Contains("厂商:G9 已存在", (string)Post("api/SupplierApi/Edit", new { form = south })["Msg"]);
            Assert.Equal("success", (string)Post("api/SupplierApi/Edit", new { form = new { GHSDM = "G9", GHSMC = "南方纺织", IsNew = 0 } })["RetType"]);

            var all = Get("api/SupplierApi/Get?usercode=u1&allareas=1&allvendors=1")["Data"]["rows"];
            Assert.Equal(new[] { "HLFZ", "NFFZ" }, all.Select(r => (string)r["ZJF"]).OrderBy(z => z));
            var mine = Get("api/SupplierApi/Get?usercode=u1&allareas=0&allvendors=1")["Data"]["rows"];
            // With allareas 0 only area 01 from USERQY counts, so G9 in area 02 is left out.
            Assert.Equal("0001", (string)mine.Single()["GHSDM"]);
        }
    }
}
