using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// Base of the bill tests: the master rows a bill needs (channel 000, vendor G01, warehouse C01, goods SP1 in
    /// red 01 and sizes S / M, order and receipt type 01, clerk Y01), bill numbers of today, JSON helpers.
    /// </summary>
    public abstract class BillTest : JobTest
    {
        /// <summary>The serial part of today's n-th bill number</summary>
        protected static string Today(int n)
        {
            return DateTime.Now.ToString("yyyyMMdd") + n.ToString("0000");
        }

        protected void SeedMasterRows()
        {
            Sql(@"INSERT INTO QUDAO (QDDM, QDMC, QYDM) VALUES ('000','总部','01');
                  INSERT INTO GONGHUOSHANG (GHSDM, GHSMC, QYDM) VALUES ('G01','布料厂','01');
                  INSERT INTO CANGKU (CKDM, CKMC) VALUES ('C01','总仓');
                  INSERT INTO DDLX (LXDM, LXMC) VALUES ('01','普通订单');
                  INSERT INTO RKLX (LXDM, LXMC) VALUES ('01','采购入库');
                  INSERT INTO YUANGONG (YGDM, YGMC) VALUES ('Y01','张三');
                  INSERT INTO DANWEI (DWDM, DWMC) VALUES ('J','件');
                  INSERT INTO SHANGPIN (SPDM, SPMC, ZJF, DWMC, BZJJ, BZSJ) VALUES ('SP1','衬衫','CS','件',50,100);
                  INSERT INTO GUIGE1 (GGDM, GGMC) VALUES ('01','红');
                  INSERT INTO GUIGE2 (GGDM, GGMC, GGWZ1, GGWZ2) VALUES ('S','小码',1,1),('M','中码',1,2);
                  INSERT INTO MAIN2 (ID, FLAG13) VALUES (3,'0');");
        }

        /// <summary>The wholesale customer K01 (area 01) and delivery type 01, beside the master rows</summary>
        protected void SeedCustomer()
        {
            // This already seeds the master rows; calling SeedMasterRows as well would insert them
            // twice.
            SeedMasterRows();
            Sql(@"INSERT INTO KEHU (KHDM, KHMC, QYDM) VALUES ('K01','华联商场','01');
                  INSERT INTO FHLX (LXDM, LXMC) VALUES ('01','批发');");
        }

        /// <summary>A wholesale Edit body: NewBill for the customer K01</summary>
        protected static JObject NewSale(int billType)
        {
            var bill = JObject.FromObject(NewBill(billType));
            bill["form"]["DM1"] = "K01";
            return bill;
        }

        /// <summary>An Edit body: a new bill of the vendor into the warehouse, 10 × S and 5 × M at 50</summary>
        protected static object NewBill(int billType)
        {
            // The header's SL 15 and JE 750 are the sums of the lines: 10 + 5, and 500 + 250.
            return new
            {
                form = new { BillType = billType, DJBH = "", RQ = Date, QDDM = "000", QYDM = "01", DM1 = "G01", DM2 = "C01", DM2_1 = "000", DM4 = "01", YGDM = "Y01", SL = 15, JE = 750 },
                list = new
                {
                    inserted = new[]
                    {
                        new { SPDM = "SP1", GG1DM = "01", GG2DM = "S", SL = 10, CKJ = 100, DJ = 50, JE = 500, SPMC = "衬衫" },
                        new { SPDM = "SP1", GG1DM = "01", GG2DM = "M", SL = 5, CKJ = 100, DJ = 50, JE = 250, SPMC = "衬衫" }
                    }
                }
            };
        }

        /// <summary>An EditJS body: execute the whole bill (gentype 2: the quantities still open) for the listed sizes
        /// of SP1 (an order lists each colour and size, a notice each goods once)</summary>
        protected static object Execute(int billType, string djbh, params string[] sizes)
        {
            // gentype 2 executes the quantities still open, so the whole bill is executed at once.
            return new
            {
                billtype = billType, djbh, qddm = "000", ckdm = "C01", gentype = 2, username = "admin",
                spArr = sizes.Select(size => new { SPDM = "SP1", GG1DM = "01", GG2DM = size })
            };
        }

        /// <summary>A number read from this test's database</summary>
        protected decimal Number(string sql, params object[] args)
        {
            // COUNT(*) and money columns come back in different numeric types; converting lets
            // them compare with decimal literals.
            return Convert.ToDecimal(Value(sql, args));
        }

        /// <summary>The answer's Data, after checking that it succeeded</summary>
        protected static JToken Ok(JObject answer)
        {
            // The whole answer is the failure message, so a refusal shows its Msg.
            Assert.True((string)answer["RetType"] == "success", answer.ToString());
            return answer["Data"];
        }

        /// <summary>
        /// Both the error RetType and the exact message must match.
        /// </summary>
        protected static void Refused(JObject answer, string msg)
        {
            Assert.Equal("error", (string)answer["RetType"]);
            Assert.Equal(msg, (string)answer["Msg"]);
        }

        /// <summary>The master rows of a transfer: those of every bill, a shop warehouse C02 and the delivery type 01</summary>
        protected void SeedTransferRows()
        {
            SeedMasterRows();
            // This also seeds the master rows, so it stands instead of SeedMasterRows, not beside
            // it.
            Sql("INSERT INTO CANGKU (CKDM, CKMC) VALUES ('C02','一号店'); INSERT INTO FHLX (LXDM, LXMC) VALUES ('01','普通发货');");
        }

        /// <summary>An Edit body of a transfer from warehouse C01 (DM2) to the shop warehouse C02 (DM1): NewBill's lines</summary>
        protected static JObject NewTransfer(int billType)
        {
            var body = JObject.FromObject(NewBill(billType));
            body["form"]["DM1"] = "C02";
            return body;
        }

        /// <summary>SPKCB's column of warehouse C01 or C02, bin 000, SP1 red in the size</summary>
        protected decimal Stock(string ckdm, string size, string column = "SL")
        {
            // The column name is spliced into the SQL, while warehouse and size go in as
            // parameters. Colour is not filtered, since only red 01 is seeded.
            return Number("SELECT " + column + " FROM SPKCB WHERE CKDM = @0 AND KWDM = '000' AND GG2DM = @1", ckdm, size);
        }

        /// <summary>The list query keys every bill list requires</summary>
        protected const string ListKeys = "&billstatus=0&qddm=000&allrkstocks=1&allvendors=1&usercode=admin&rq=";

        /// <summary>The list query keys every wholesale bill list requires</summary>
        protected const string SaleListKeys = "&billstatus=0&qddm=000&allstocks=1&allcustomers=1&onlyeditselfbill=0&usercode=admin&rq=";

        protected static string Date
        {
            get { return DateTime.Now.ToString("yyyy-MM-dd"); }
        }

        /// <summary>A wholesale bill of K01 from C01 (0 delivery PFXHD, 1 return PFTHD) of SP1 red, s × S and m × M at 50
        /// (list price 100), dated and audited on the day through PFXHDApi/Edit, with its receipt lines (SKZH, SKJE), costs
        /// and allowance: its number</summary>
        protected string AuditedSale(int billType, string day, int s, int m, decimal fyje = 0, decimal zrje = 0, params object[] receipt)
        {
            // Sizes with quantity 0 are dropped. s = 4, m = 0 gives a single S line with JE 200.
            var lines = new[] { Tuple.Create("S", s), Tuple.Create("M", m) }.Where(l => l.Item2 != 0)
                .Select(l => new { SPDM = "SP1", GG1DM = "01", GG2DM = l.Item1, SL = l.Item2, CKJ = 100, DJ = 50, JE = 50 * l.Item2 });
            // Header totals follow the lines: s = 10, m = 5 gives SL 15 and JE 750.
            var form = JObject.FromObject(new { BillType = billType, DJBH = "", RQ = day, QDDM = "000", QYDM = "01", DM1 = "K01", DM2 = "C01", DM2_1 = "000", DM4 = "01", YGDM = "Y01", SL = s + m, JE = 50 * (s + m) });
            // The first Edit saves the bill unaudited. Writing its DJBH back into the form makes
            // the second Edit update that bill rather than make another.
            form["DJBH"] = (string)Ok(Post("api/PFXHDApi/Edit", new { form, list = new { inserted = lines } }))["DJBH"];
            // SSJE is the sum of the receipt lines: 500 + 100 gives 600.
            form.Merge(JObject.FromObject(new { SH = 1, SHR = "admin", SHRQ = day, SSJE = JArray.FromObject(receipt).Sum(r => (decimal)r["SKJE"]), FYJE = fyje, ZRJE = zrje, SFKFS = "01", FZXX = "" }));
            // The empty list leaves the lines as saved. A cost line is sent only when fyje is not
            // 0.
            Ok(Post("api/PFXHDApi/Edit", new { form, list = new { }, receipt, cost = new[] { new { KMDM = "K01", JE = fyje } }.Where(c => c.JE != 0) }));
            return (string)form["DJBH"];
        }

        /// <summary>A purchase bill of G01 into C01 (0 receipt SPJHD, 1 return SPTHD) of SP1 red, s × S and m × M at 50 (list
        /// price 100), made and audited on the day in one SPJHDApi/Edit, with its payment, costs and allowance: the vendor's
        /// debt after it (the save of a return answers info, not success)</summary>
        protected decimal AuditedPurchase(int billType, string day, int s, int m, decimal ssje = 0, decimal fyje = 0, decimal zrje = 0)
        {
            // SH = 1 on a new bill saves and audits it in the same call.
            var form = new { BillType = billType, DJBH = "", RQ = day, QDDM = "000", DM1 = "G01", DM2 = "C01", DM2_1 = "000", DM4 = "01", YGDM = "Y01", SL = s + m, JE = 50 * (s + m), SH = 1, SHR = "admin", SHRQ = day, SSJE = ssje, FYJE = fyje, ZRJE = zrje, SFKFS = "01", FZXX = "" };
            var lines = new[] { Tuple.Create("S", s), Tuple.Create("M", m) }.Where(l => l.Item2 != 0)
                .Select(l => new { SPDM = "SP1", GG1DM = "01", GG2DM = l.Item1, SL = l.Item2, CKJ = 100, DJ = 50, JE = 50 * l.Item2 });
            // Zero payment and zero cost lines are left out. Data is read without Ok, because a
            // return answers info.
            return (decimal)Post("api/SPJHDApi/Edit", new { form, list = new { inserted = lines }, receipt = new[] { new { SKZH = "Z01", SKJE = ssje } }.Where(r => r.SKJE != 0),
                cost = new[] { new { KMDM = "K01", JE = fyje } }.Where(c => c.JE != 0) })["Data"]["DebtMoney"];
        }
    }
}
