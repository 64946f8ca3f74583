/*
 * Checks the two bill readers against bills that the chains make through their own APIs. MakeBills
 * seeds the master rows. Then, for each chosen chain and billtype, it saves an order, executes it
 * into a notice and executes the notice into a bill, so one bill lands in each table and Djbh can
 * read its number back without a filter. Parts takes a successful answer and splits it by position
 * into header and lines, because their property names differ per bill. The tests read every table,
 * billtype and level, then the share page and each report type, and expect the text null for an
 * unknown table or type.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// A bill shown by table, billtype and level (BillShareApi/GetBillInfo and the BillShare/Index page);
    /// and a bill's header and lines by type (ReportApi/GetBillInfo). The bills are made through the chains' own APIs,
    /// one of each table, so a table's bill number is read back from it.
    /// </summary>
    public class BillShareTests : BillTest
    {
        /// <summary>Per chain: order API, notice API, order, notice (for billtype 0 and 1) and the partner (DM1)</summary>
        private static readonly string[][] Chains =
        {
            new[] { "JORDERApi", "JSENDApi", "JORDER", "JTSQD", "JSEND", "JTSND", "G01" },
            new[] { "PFJRDApi", "FSENDAPI", "PFJRD", "FTSQD", "FSEND", "FTSND", "K01" },
            new[] { "PHJRDApi", "PSENDApi", "PHJRD", "PTSQD", "PSEND", "PTSND", "G01" },
            new[] { "DBJRDApi", "DSENDApi", "DBJRD", "DTSQD", "DSEND", "DTSND", "C02" }
        };

        /// <summary>Order → notice → bill of the chains (0 purchase, 1 wholesale, 2 distribution, 3 transfer), both billtypes</summary>
        private void MakeBills(params int[] chains)
        {
            SeedTransferRows();
            Sql(@"INSERT INTO KEHU (KHDM, KHMC) VALUES ('K01','华联商场'),('G01','一号店'); INSERT INTO CANGKU (CKDM, CKMC) VALUES ('G01','一号店');
                  INSERT INTO SPTPK (ID, SPDM, NAME) VALUES (1,'SP1','a'),(2,'SP1','b'); INSERT INTO YHZH (ZHDM, ZHMC) VALUES ('Z01','工行');");
            // Chains[i] picks a row. For billtype 0 or 1, c[2 + billType] is the order table and
            // c[4 + billType] is the notice table; for example, chain 1 with billtype 1 reads
            // FTSQD and then FTSND.
            foreach (var c in chains.Select(i => Chains[i]))
                for (int billType = 0; billType < 2; billType++)
                {
                    var body = JObject.FromObject(NewBill(billType));
                    // The copied NewBill body takes the chain's partner as DM1: G01 for purchase
                    // and distribution, K01 for wholesale, C02 for transfer.
                    body["form"]["DM1"] = c[6];
                    Post("api/" + c[0] + "/Edit", body);
                    // The order is executed for S and M into its notice, and the next line reads
                    // that notice's number from the notice table. Only the notice's execution is
                    // checked with Ok.
                    Post("api/" + c[0] + "/EditJS", Execute(billType, Djbh(c[2 + billType]), "S", "M"));
                    Ok(Post("api/" + c[1] + "/EditJS", Execute(billType, Djbh(c[4 + billType]), "S")));
                }
        }

        private string Djbh(string table)
        {
            // The query has no WHERE, so it relies on the table holding a single bill.
            return (string)Value("SELECT DJBH FROM " + table);
        }

        /// <summary>The header and the lines: the answer's two parts, whose names differ per bill</summary>
        private static JToken[] Parts(JObject answer)
        {
            // Relies on the order of Data's properties: the first is the header and the second is
            // the lines.
            return ((JObject)Ok(answer)).Properties().Select(p => p.Value).ToArray();
        }

        [Fact]
        public void Every_table_and_billtype_shows_its_bill_at_each_level()
        {
            MakeBills(0, 1, 2, 3);
            // SPYCD has no chain, so its bill is saved directly from C01 to C02 with NewBill(0)'s
            // two lines, and the save must succeed.
            Ok(Post("api/SPYCDAPi/Edit", new { form = new { DJBH = "", RQ = Date, QDDM = "000", DM1 = "C01", DM2 = "C02", SL = 15, JE = 750 }, list = JObject.FromObject(NewBill(0))["list"] }));
            // Adds a 500 receipt into Z01 on the wholesale bill; the end of the test reads it back
            // as SKFS.
            Sql("INSERT INTO PFXHD_SK (DJBH, SKZH, SKJE) VALUES (@0, 'Z01', 500)", Djbh("PFXHD"));
            var targets = "pfxhd PFXHD PFTHD spjhd SPJHD SPTHD jsend JSEND JTSND jorder JORDER JTSQD qddbd QDDBD QDTHD dsend DSEND DTSND "
                + "dbjrd DBJRD DTSQD sdphd SDPHD SDTHD psend PSEND PTSND phjrd PHJRD PTSQD fsend FSEND FTSND pfjrd PFJRD FTSQD spycd SPYCD SPYCD";
            var t = targets.Split(' ');
            // targets is read in threes: the query table, then the table holding its billtype 0
            // bill, then the one holding its billtype 1 bill. spycd names SPYCD for both.
            for (int i = 0; i < t.Length; i += 3)
                for (int billType = 0; billType < 2; billType++)
                    for (int level = 0; level < 3; level++)
                    {
                        string djbh = Djbh(t[i + 1 + billType]);
                        var data = Parts(Get("api/BillShareApi/GetBillInfo?table=" + t[i] + "&billtype=" + billType + "&level=" + level + "&djbh=" + djbh));
                        Assert.Equal(djbh, (string)data[0]["DJBH"]);
                        var lines = data[1].ToList();
                        // Expected line count: spycd always has 2; every other table has 1 at
                        // levels 0 and 1 and 2 at level 2.
                        Assert.Equal(t[i] == "spycd" ? 2 : level < 2 ? 1 : 2, lines.Count);
                        // Quantities add up to 15 (10 + 5), except spycd with billtype 0, whose
                        // quantities add up to -15.
                        Assert.Equal(t[i] == "spycd" ? (billType == 0 ? -15m : 15m) : 15m, lines.Sum(l => (decimal)l["SL"]));
                        // The first line's image is b.jpg, matching the name of SPTPK's row 2 for
                        // SP1, not row 1.
                        Assert.Equal("b.jpg", (string)lines[0]["IMG"]);
                    }
            // SKFS joins Z01's account name with the amount of the receipt added above.
            Assert.Equal("工行:500", (string)Ok(Get("api/BillShareApi/GetBillInfo?table=pfxhd&billtype=0&level=0&djbh=" + Djbh("PFXHD")))["masterInfo"]["SKFS"]);
            Assert.Equal("null", GetText("api/BillShareApi/GetBillInfo?table=xyz&billtype=0&level=0&djbh=1"));
        }

        [Fact]
        public void The_share_page_shows_the_bill_its_query_names()
        {
            MakeBills(1);
            string query = "?table=pfjrd&billtype=1&level=2&djbh=" + Djbh("FTSQD");
            // The page calls the API with its own query string, so the bill it shows is the one
            // its query names.
            Assert.Contains("api/BillShareApi/GetBillInfo' + location.search", GetText("BillShare/Index" + query));
            // FTSQD holds pfjrd's billtype 1 bill; at level 2 its Item2 part has two lines.
            Assert.Equal(2, Ok(Get("api/BillShareApi/GetBillInfo" + query))["Item2"].Count());
        }

        [Fact]
        public void Each_type_returns_its_bill()
        {
            MakeBills(0, 1, 2);
            // Each entry pairs a djlx code with the table holding that bill; chains 0, 1 and 2
            // made them.
            foreach (var type in new[] { "8 PFXHD", "9 PFTHD", "0 SPJHD", "1 SPTHD", "4 SDPHD", "5 SDTHD" }.Select(s => s.Split(' ')))
            {
                var data = Parts(Get("api/ReportApi/GetBillInfo?djlx=" + type[0] + "&djbh=" + Djbh(type[1])));
                Assert.Equal(Djbh(type[1]), (string)data[0]["DJBH"]);
                // Lines come back in the order M, S.
                Assert.Equal(new[] { "M", "S" }, data[1].Select(l => (string)l["GG2DM"]));
            }
            Assert.Equal("null", GetText("api/ReportApi/GetBillInfo?djlx=7&djbh=1"));
        }
    }
}
