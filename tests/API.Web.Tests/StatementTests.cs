/*
 * Builds audited wholesale and purchase bills across several dates. It checks the customer
 * statement, the customer running ledger, the vendor statement and the vendor detail. Whether
 * AutoJZForSKD is on when a bill is created decides whether that bill's payment is posted. The
 * order of the setup calls therefore shapes every expected balance.
 */
using System;
using System.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// Customer statements (VW_KHYSMX_PM) and the running ledger (P_REPTKHWLLSZ_ALL) over the posted settlements,
    /// adjustments, costs and receipts of audited wholesale bills, and vendor statements with detail (VW_GHSYFMX) over those
    /// of audited purchase receipts and returns
    /// </summary>
    public class StatementTests : BillTest
    {
        [Fact]
        public void The_customer_statement_and_ledger_follow_the_audited_bills()
        {
            SeedCustomer();
            // With AutoJZForSKD at 1, the sale's receipt of 500 is posted and counts in the
            // statement.
            Sql("UPDATE KEHU SET QDDM = '000', TZSY = '0'; UPDATE PrineNex_ParamSetting SET AutoJZForSKD = 1;");
            string yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"), range = "rq=" + yesterday + "到" + Date;
            // Yesterday's sale delivers 750 with a cost of 30, an adjustment of 20 and a receipt
            // of 500 into account Z01. Today brings a return of 2 S.
            AuditedSale(0, yesterday, 10, 5, 30, 20, new { SKZH = "Z01", SKJE = 500 });
            AuditedSale(1, Date, 2, 0);

            var statement = Ok(Get("api/ReportApi/GetKHWLZ?" + range + "&qddm=000&allareas=1&allcustomers=1"))["rows"].Single();
            // The closing debt is 160 = 750 − 100 + 30 − 20 − 500 over the two days.
            Assert.Equal(new[] { 0m, 650m, 750m, -100m, 30m, -20m, 500m, 500m, 160m },
                new[] { "QCQK", "JSJE", "FHJE", "THJE", "FYJE", "TZJE", "YSSK", "SKJE", "QMQK" }.Select(k => (decimal)statement[k]));
            statement = Ok(Get("api/ReportApi/GetKHWLZ?rq=" + Date + "到" + Date + "&qddm=000&allareas=1&allcustomers=1"))["rows"].Single();
            // Over today only, yesterday's 260 becomes the opening debt, and the return of −100
            // brings it to 160.
            Assert.Equal("260 -100 160", statement["QCQK"] + " " + statement["JSJE"] + " " + statement["QMQK"]);
            var ledger = Ok(Get("api/ReportApi/GetKHWLZMX?" + range + "&khdm=K01"));
            // QMJE3 runs after each line: 750, then −20 gives 730, +30 gives 760, −500 gives 260
            // and −100 gives 160.
            Assert.Equal("XHJSD 750 750|YSTZD -20 730|XHFYD 30 760|XHSKD -500 260|XHJSD -100 160",
                string.Join("|", ledger["detail"].Select(r => r["DJLX"] + " " + r["ZJE"] + " " + r["QMJE3"])));
            // The ledger total must equal the customer's balance in YSYF.
            Assert.Equal(Number("SELECT JE FROM YSYF WHERE DM = 'K01'"), (decimal)ledger["summary"]["ZJE"]);
            var today = Ok(Get("api/ReportApi/GetKHWLZMX?rq=" + Date + "到" + Date + "&khdm=K01"))["detail"].Single();
            Assert.Equal("-100 160", today["JE_ADD"] + " " + today["QMJE3"]);
            // A single date with no range separator is refused as a badly formed rq.
            Refused(Get("api/ReportApi/GetKHWLZ?rq=" + Date + "&qddm=000&allareas=1&allcustomers=1"), "对不起,参数rq格式不对");
        }

        [Fact]
        public void The_vendor_statement_sums_the_posted_payables_and_runs_the_balance_in_the_detail()
        {
            SeedMasterRows();
            // This April receipt counts only in May's opening balance: 15 × 50 = 750.
            AuditedPurchase(0, "2024-04-01", 15, 0, 100);                              // its payment is not posted (AutoJZForSKD 0)
            Sql("UPDATE PrineNex_ParamSetting SET AutoJZForSKD = 1");
            AuditedPurchase(0, "2024-05-05", 15, 0, 300, 30, 50);
            decimal debt = AuditedPurchase(1, "2024-05-07", 2, 0);
            const string range = "rq=2024-05-01到2024-05-31";

            var statement = Ok(Get("api/ReportApi/GetWLZForGHS?" + range + "&allareas=1&allvendors=1&dm1=G01")).Single();
            // 1080 = 750 + 650 + 30 − 50 − 300. These are the opening balance, May's net
            // settlement of 750 − 100, the cost, the adjustment and the payment.
            Assert.Equal(new[] { 750m, 650m, 30m, -50m, 300m, 1080m }, new[] { "QCJE3", "JSJE", "FYJE", "TZJE", "FKJE", "QMJE3" }.Select(k => (decimal)statement[k]));
            Assert.Equal(debt, (decimal)statement["QMJE3"]);
            var detail = Ok(Get("api/ReportApi/GetWLZMXForGHS?" + range + "&ghsdm=G01"));
            // The four lines of the 05-05 receipt all read 1180 = 750 + 750 + 30 − 50 − 300. The
            // return then lowers the balance by 100.
            Assert.Equal("进货结算单 1180|应付调整单 1180|进货费用单 1180|进货付款单 1180|进货结算单 1080", string.Join("|", detail.Select(r => r["DJMC"] + " " + r["QMJE3"])));
            // With allvendors=0, admin gets no vendor rows.
            Assert.Empty(Ok(Get("api/ReportApi/GetWLZForGHS?" + range + "&allareas=1&allvendors=0&usercode=admin")));
        }
    }
}
