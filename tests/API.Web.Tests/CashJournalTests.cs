/*
 * Checks the cash journal. It sums the receipts of audited wholesale bills per customer and way
 * into one column per enabled bank account, and covers only the customers granted to the user.
 */
using System.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// The cash journal: the receipts of the audited wholesale bills (XHSKD) per day, customer and way, one column per
    /// bank account in use
    /// </summary>
    public class CashJournalTests : BillTest
    {
        [Fact]
        public void Receipts_are_spread_over_the_accounts_in_use()
        {
            SeedCustomer();
            Sql(@"UPDATE KEHU SET QDDM = '000'; INSERT INTO SFKFS (FSDM, FSMC) VALUES ('01','转账');
                  INSERT INTO YHZH (ZHDM, ZHMC, QDDM, QYBZ) VALUES ('Z01','工行','000','1'),('Z02','现金','000','1'),('Z03','停用','000','0');");
            AuditedSale(0, Date, 10, 5, 0, 0, new { SKZH = "Z01", SKJE = 500 }, new { SKZH = "Z02", SKJE = 100 });
            AuditedSale(0, Date, 4, 0, 0, 0, new { SKZH = "Z01", SKJE = 200 });
            string keys = "?qddm=000&rq=" + Date + "&allareas=1&allcustomers=0&usercode=admin";

            // With allcustomers=0, admin sees no rows until it is granted K01 in USERCUSTOMERS.
            Assert.Empty(Ok(Get("api/ReportApi/GetSKLSZ" + keys))["rows"]);
            Sql("INSERT INTO USERCUSTOMERS (VUSERCODE, KHDM) VALUES ('admin','K01')");
            var day = Ok(Get("api/ReportApi/GetSKLSZ" + keys + "&khdm=K01"))["rows"].Single();
            // One row per customer and way: Z01 gets 500 + 200 = 700 and Z02 gets 100, for a total
            // of 800.
            Assert.Equal("华联商场 转账 700 100 800", string.Join(" ", new[] { "KHMC", "FSMC", "YHZH_1", "YHZH_2", "SKJE" }.Select(k => day[k])));
            // Z03 is disabled (QYBZ 0), so it gets no column.
            Assert.Null(day["YHZH_3"]);
        }
    }
}
