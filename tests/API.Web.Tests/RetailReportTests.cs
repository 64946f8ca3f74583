/*
 * Seeds store K02 and five movement rows for one goods. It checks that the store and goods retail
 * reports sum only the sale kinds inside May 2024, while the stock column counts every row up to
 * the end of May.
 */
using System.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// Retail sales (VW_CKJXCMX_XP) by store and by goods, with the stock up to the period's end
    /// </summary>
    public class RetailReportTests : BillTest
    {
        [Fact]
        public void Retail_sales_count_the_sale_kinds_in_the_period_and_the_stock_up_to_its_end()
        {
            SeedMasterRows();
            Sql(@"INSERT INTO KEHU (KHDM, KHMC, QYDM, QDDM, XZDM, CKDM) VALUES ('K02','一号店','01','000','2','K02');
                  INSERT INTO VW_CKJXCMX_XP (CKDM, DJLX, RQ, SPDM, SL, JE) VALUES ('K02','4','2024-05-01','SP1',10,0),
                    ('K02','XP','2024-05-05','SP1',3,300),('K02','6','2024-05-06','SP1',1,100),('K02','XP','2024-04-20','SP1',2,200),
                    ('K02','XP','2024-06-02','SP1',5,500);");
            const string keys = "?qddm=000&rq=2024-05-01到2024-05-31&usercode=admin&stocksbrowseanalyse=0";

            // Until admin is granted K02 as a statistics warehouse, the store report returns no
            // rows.
            Assert.Empty(Ok(Get("api/ReportApi/GetOfStoreData" + keys))["rows"]);
            Sql("INSERT INTO USERTJCK (USERID, CKDM) VALUES ('admin','K02')");
            var store = Ok(Get("api/ReportApi/GetOfStoreData" + keys + "&khdm=K02"))["rows"].Single();
            // 4 and 400 come from the XP row of 3/300 plus the kind-6 row of 1/100. The April and
            // June sales and the kind-4 row are left out.
            Assert.Equal("总部 一号店 4 400", string.Join(" ", new[] { "QDMC", "KHMC", "SL", "JE" }.Select(k => store[k])));
            var goods = Ok(Get("api/ReportApi/GetSalesDataByGoods" + keys + "&khdm=K02&spmc=衬"))["rows"].Single();
            // KCSL 16 is 10 + 3 + 1 + 2, which is every row dated up to May 31. Only the June row
            // is left out.
            Assert.Equal(new[] { 4m, 400m, 16m }, new[] { "SL", "JE", "KCSL" }.Select(k => (decimal)goods[k]));
            Refused(Get("api/ReportApi/GetSalesDataByGoods?qddm=000"), "对不起,缺少参数rq");
        }
    }
}
