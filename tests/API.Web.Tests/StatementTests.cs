using System;
using System.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// J33: customer statements (VW_KHYSMX_PM, the sales settlements; the running ledger P_REPTKHWLLSZ_ALL over the posted
    /// settlements, adjustments, costs and receipts) and vendor statements (VW_GHSYFMX), with detail
    /// </summary>
    public class StatementTests : BillTest
    {
        [Fact]
        public void The_customer_statement_and_ledger_follow_the_audited_bills()
        {
            SeedCustomer();
            Sql("UPDATE KEHU SET QDDM = '000', TZSY = '0'; UPDATE PrineNex_ParamSetting SET AutoJZForSKD = 1;");
            string yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"), range = "rq=" + yesterday + "到" + Date;
            AuditedSale(0, yesterday, 10, 5, 30, 20, new { SKZH = "Z01", SKJE = 500 });
            AuditedSale(1, Date, 2, 0);
            Sql(@"INSERT INTO VW_KHYSMX_PM (KHDM, RQ, DJXZ, JE1, JE2) VALUES ('K01','2024-01-01','0',200,0),('K01','2024-01-02','3',0,50),
                    ('K01',@0,'0',650,0),('K01',@0,'1',-20,0),('K01',@0,'2',30,0),('K01',@0,'3',0,500)", Date);

            var statement = Ok(Get("api/ReportApi/GetKHWLZ?" + range + "&qddm=000&allareas=1&allcustomers=1"))["rows"].Single();
            Assert.Equal(new[] { 150m, 650m, 750m, -100m, 30m, -20m, 500m, 310m },
                new[] { "QCQK", "JSJE", "FHJE", "THJE", "FYJE", "TZJE", "SKJE", "QMQK" }.Select(k => (decimal)statement[k]));
            var ledger = Ok(Get("api/ReportApi/GetKHWLZMX?" + range + "&khdm=K01"));
            Assert.Equal("XHJSD 750 750|YSTZD -20 730|XHFYD 30 760|XHSKD -500 260|XHJSD -100 160",
                string.Join("|", ledger["detail"].Select(r => r["DJLX"] + " " + r["ZJE"] + " " + r["QMJE3"])));
            Assert.Equal(Number("SELECT JE FROM YSYF WHERE DM = 'K01'"), (decimal)ledger["summary"]["ZJE"]);
            var today = Ok(Get("api/ReportApi/GetKHWLZMX?rq=" + Date + "到" + Date + "&khdm=K01"))["detail"].Single();
            Assert.Equal("-100 160", today["JE_ADD"] + " " + today["QMJE3"]);
            Refused(Get("api/ReportApi/GetKHWLZ?rq=" + Date + "&qddm=000&allareas=1&allcustomers=1"), "对不起,参数rq格式不对");
        }

        [Fact]
        public void The_vendor_statement_sums_the_posted_payables_and_runs_the_balance_in_the_detail()
        {
            SeedMasterRows();
            Sql(@"INSERT INTO VW_GHSYFMX (GHSDM, RQ, DJXZ, JE1, JE2, JZ, DJBH, DJMC, DJXH) VALUES ('G01','2024-04-01','0',1000,0,'1','JS1','进货结算单',1),
                    ('G01','2024-05-05','0',500,0,'1','JS2','进货结算单',1),('G01','2024-05-06','3',0,300,'1','FK1','进货付款单',3),
                    ('G01','2024-05-07','1',-50,0,'1','TZ1','应付调整单',2),('G01','2024-05-09','0',999,0,'0','JS3','进货结算单',1);");
            const string range = "rq=2024-05-01到2024-05-31";

            var statement = Ok(Get("api/ReportApi/GetWLZForGHS?" + range + "&allareas=1&allvendors=1&dm1=G01")).Single();
            Assert.Equal(new[] { 1000m, 500m, -50m, 300m, 1150m }, new[] { "QCJE3", "JSJE", "TZJE", "FKJE", "QMJE3" }.Select(k => (decimal)statement[k]));
            var detail = Ok(Get("api/ReportApi/GetWLZMXForGHS?" + range + "&ghsdm=G01"));
            Assert.Equal("JS2 1500|FK1 1200|TZ1 1150", string.Join("|", detail.Select(r => r["DJBH"] + " " + r["QMJE3"])));
            Assert.Empty(Ok(Get("api/ReportApi/GetWLZForGHS?" + range + "&allareas=1&allvendors=0&usercode=admin")));
        }
    }
}
