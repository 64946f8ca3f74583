/*
 * Covers the goods endpoints of api/ShangPinApi end to end. Goods are created through Edit, with
 * automatic codes when the test sets up a code layout, and then found through several list
 * queries. Colours and sizes used by bill rows must survive later edits, and duplicate names are
 * checked. Pictures are uploaded, resized and deleted on disk. Each test first loads the shared
 * attribute rows, because a goods body refers to brand, category, season, the six extra attributes
 * and the colour and size codes by key.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// Browse, search and maintain goods, and their pictures
    /// </summary>
    public class GoodsTests : JobTest
    {
        /// <summary>
        /// Seed rows every goods body below points at: brand P1, category D1 and season J1 fill
        /// BYZD3 to BYZD5, each FJSX table has code '0', and there are two colours (01, 02) and two
        /// sizes (S, M, with position GGWZ2 1 and 2).
        /// </summary>
        private const string Attributes = @"INSERT INTO PINPAI (PPDM, PPMC) VALUES ('P1','品牌一');
            INSERT INTO DALEI (DLDM, DLMC) VALUES ('D1','上衣'); INSERT INTO JIJIE (JJDM, JJMC) VALUES ('J1','春季');
            INSERT INTO FJSX1 (SXDM) VALUES ('0'); INSERT INTO FJSX2 (SXDM) VALUES ('0'); INSERT INTO FJSX3 (SXDM) VALUES ('0');
            INSERT INTO FJSX4 (SXDM) VALUES ('0'); INSERT INTO FJSX5 (SXDM) VALUES ('0'); INSERT INTO FJSX6 (SXDM) VALUES ('0');
            INSERT INTO GUIGE1 (GGDM, GGMC) VALUES ('01','红'),('02','蓝'); INSERT INTO GUIGE2 (GGDM, GGMC, GGWZ2) VALUES ('S','小',1),('M','中',2);";

        /// <summary>The goods body of ShangPinApi/Edit</summary>
        private static object Goods(string spdm, int isNew, string[] colors, string[] sizes, int autoCode = 0)
        {
            // Anonymous objects serialize into the goods, color, size and fjxx sections Edit
            // reads. ZJF is fixed at "TX" and the supplier at G1, so every goods made here matches
            // the same search and supplier filters.
            return new
            {
                goods = new
                {
                    SPDM = spdm, SPMC = "T恤", ZJF = "TX", IsNew = isNew, AutoCodeFlag = autoCode, BYZD3 = "P1", BYZD4 = "D1", BYZD5 = "J1",
                    FJSX1 = "0", FJSX2 = "0", FJSX3 = "0", FJSX4 = "0", FJSX5 = "0", FJSX6 = "0",
                    BZSJ = 120, SJ1 = 0, SJ2 = 0, SJ3 = 0, SJ4 = 0, BZJJ = 60, JJ1 = 0, JJ2 = 0
                },
                color = colors.Select(c => new { GGDM = c }),
                size = sizes.Select(s => new { GGDM = s }),
                fjxx = new { GHSDM = "G1", GHSMC = "华联" }
            };
        }

        [Fact]
        public void New_goods_get_the_automatic_code_and_show_in_every_list()
        {
            // The attribute rows must exist before SPBMSET is set up, so that brand P1 can be
            // looked up when the code is built.
            Sql(Attributes);
            // code = prefix SP, 2 characters of the brand (SX1 10 = BYZD3), a 4-digit serial from LSH
            Sql("INSERT INTO SPBMSET (ID, QZF, LSH, L1, D1, XH1, SX1, L2, D2, XH2, L6, D6, XH14) VALUES (0,'SP',1,2,'1',1,'10',2,'1',2,4,'1',3)");
            // Expected code is prefix SP, then brand P1, then serial 0001 from LSH 1, which gives
            // "SPP10001". An empty SPDM with AutoCodeFlag 1 leaves the code to the server.
            Assert.Equal("SPP10001", (string)Post("api/ShangPinApi/Edit", Goods("", 1, new[] { "01", "02" }, new[] { "S" }, 1))["Data"]);
            // The serial advances on each automatic code, so the second goods gets 0002.
            Assert.Equal("SPP10002", (string)Post("api/ShangPinApi/Edit", Goods("", 1, new[] { "01" }, new[] { "M" }, 1))["Data"]);

            // Single() fails unless exactly one row matches code SPP10001, brand P1 and supplier
            // G1 together; the G1 match comes from the fjxx section of the body.
            var found = Get("api/ShangPinApi/Get?goodsextend=SPP10001&byzd3=P1&ghsdm=G1")["Data"]["rows"].Single();
            Assert.Equal("品牌一", (string)found["PPMC"]);
            // Colours come back in the order they were posted.
            Assert.Equal(new[] { "01", "02" }, found["Color"].Select(c => (string)c["GGDM"]));
            // Both goods share ZJF "TX", so a search by that text returns 2 rows.
            Assert.Equal(2, Get("api/ShangPinApi/GetOfImageAssistant?goodsextend=TX")["Data"]["rows"].Count());
            Assert.Equal("M", (string)Get("api/ShangPinApi/GetSingle?goodsextend=SPP10002")["Data"]["Size"][0]["GGDM"]);
            // no segment order given (XH all 0): the segments follow one another as listed
            Sql("UPDATE SPBMSET SET XH1 = 0, XH2 = 0, XH14 = 0");
            // The serial continues at 0003 and the layout is unchanged, so zeroed XH values give
            // the same segment order as the explicit 1, 2, 3.
            Assert.Equal("SPP10003", (string)Post("api/ShangPinApi/Edit", Goods("", 1, new[] { "01" }, new[] { "S" }, 1))["Data"]);
        }

        [Fact]
        public void Goods_in_use_keep_their_colours_and_sizes_and_codes_stay_unique()
        {
            Sql(Attributes);
            // Creates A1 with a fixed code (AutoCodeFlag 0), colours 01 and 02, and size S.
            Post("api/ShangPinApi/Edit", Goods("A1", 1, new[] { "01", "02" }, new[] { "S" }));
            // A bill detail row uses A1 in colour 02 and size S, which marks that combination as
            // in use.
            Sql("INSERT INTO PFXHDMX (DJBH, SPDM, GG1DM, GG2DM, SL) VALUES ('FA3001','A1','02','S',1)");

            // IsNew 1 with an existing code must be refused with a message containing "已存在".
            Assert.Contains("已存在", (string)Post("api/ShangPinApi/Edit", Goods("A1", 1, new[] { "01" }, new[] { "S" }))["Msg"]);
            // An edit (IsNew 0) that drops colour 02 is refused with "已占用", because row FA3001
            // still uses that colour.
            Assert.Contains("已占用", (string)Post("api/ShangPinApi/Edit", Goods("A1", 0, new[] { "01" }, new[] { "S" }))["Msg"]);
            // Keeping every colour in use while adding size M is accepted, so adding sizes is
            // allowed even while the goods is in use.
            Assert.Equal("success", (string)Post("api/ShangPinApi/Edit", Goods("A1", 0, new[] { "01", "02" }, new[] { "S", "M" }))["RetType"]);
            Assert.Equal(2, Get("api/ShangPinApi/GetSingle?goodsextend=A1")["Data"]["Size"].Count());

            // MAIN2.BYZD16 bit 64: a name may be used once; answer 1 = taken, 2 = free
            Sql("INSERT INTO MAIN2 (ID, BYZD16) VALUES (3,'64')");
            // VerifySPMC answers with bare text rather than the JSON envelope, so the body is
            // posted as JSON and read back with PostText.
            Func<object, string> verify = body => PostText("api/ShangPinApi/VerifySPMC", new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json"));
            // An empty SPDM stands for a new goods; the name is already held by A1, so the answer
            // is 1 (taken).
            Assert.Equal("1", verify(new { SPDM = "", SPMC = "T恤" }));
            // The same name checked for A1 itself answers 2, because a goods' own name does not
            // count against it.
            Assert.Equal("2", verify(new { SPDM = "A1", SPMC = "T恤" }));
        }

        /// <summary>
        /// Builds an upload part holding a blank bitmap of the given size, encoded as JPEG.
        /// </summary>
        private static ByteArrayContent Jpeg(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Jpeg);
                // ToArray copies the encoded bytes, so the content stays valid after both using
                // blocks dispose the bitmap and the stream.
                return new ByteArrayContent(stream.ToArray());
            }
        }

        [Fact]
        public void Pictures_are_uploaded_resized_listed_and_removed()
        {
            Sql(Attributes);
            Sql("INSERT INTO SHANGPIN (SPDM, SPMC, FJSX1, FJSX2, FJSX3, FJSX4, FJSX5, FJSX6) VALUES ('T9','T恤','0','0','0','0','0','0')");
            // The server writes into the repository's web root: a folder per goods code under
            // GoodsImages, plus App_Data/3000J. The finally block removes both, so later runs
            // start clean.
            string folder = Path.Combine(RepoRoot, "src", "API.Web", "GoodsImages", "T9"), erp = Path.Combine(RepoRoot, "src", "API.Web", "App_Data", "3000J");
            try
            {
                // One oversized picture (1600×800) and one small one (100×100), under form names a
                // and b.
                var files = new MultipartFormDataContent { { Jpeg(1600, 800), "a", "t9a.jpg" }, { Jpeg(100, 100), "b", "t9b.jpg" } };
                Assert.Contains("上传成功", PostText("api/ShangPinApi/UploadMultipleImg?spdm=T9&uploadflag=ie&usercode=u1&watermark=1", files));
                // The 1600-pixel-wide upload is stored 1200 wide. Disposing the Image releases the
                // file so it can be deleted later.
                using (var saved = Image.FromFile(Path.Combine(folder, "t9a.jpg")))
                    Assert.Equal(1200, saved.Width);
                Assert.True(File.Exists(Path.Combine(erp, "t9b.jpg")));
                // MulImages lists both pictures in upload order.
                Assert.Equal(new[] { "t9a.jpg", "t9b.jpg" }, Get("api/ShangPinApi/GetSingle?goodsextend=T9")["Data"]["MulImages"].Select(p => (string)p["PIC"]));

                Assert.Equal("删除成功", (string)Post("api/ShangPinApi/EditDeleteMulImages", new { spdm = "T9", pic = "t9a.jpg" })["Msg"]);
                Assert.False(File.Exists(Path.Combine(folder, "t9a.jpg")));
                // With t9a deleted, the difference download at timestamp 0 reports the remaining
                // t9b as the goods' picture.
                Assert.Equal("t9b.jpg", (string)Get("api/ShangPinApi/GetDifference?lasttimestamp=0")["Data"]["rows"][0]["PIC"]);
                Assert.Equal("对不起,缺少参数pic", (string)Post("api/ShangPinApi/EditDeleteMulImages", new { spdm = "T9" })["Msg"]);
                // Removes the last multiple picture so that only the single-picture steps below
                // touch the folder.
                Post("api/ShangPinApi/EditDeleteMulImages", new { spdm = "T9", pic = "t9b.jpg" });

                // the single picture is the goods' PIC; an upload without a file removes it
                PostText("api/ShangPinApi/UploadImg?spdm=T9&uploadflag=ie", new MultipartFormDataContent { { Jpeg(10, 10), "f", "t9c.jpg" } });
                Assert.Equal("t9c.jpg", (string)Get("api/ShangPinApi/GetSingle?goodsextend=T9")["Data"]["PIC"]);
                PostText("api/ShangPinApi/UploadImg?spdm=T9&uploadflag=ie", new StringContent(""));
                Assert.Equal("", (string)Get("api/ShangPinApi/GetSingle?goodsextend=T9")["Data"]["PIC"]);
                Assert.False(Directory.Exists(folder));
            }
            finally
            {
                // Runs even when an assertion fails, so no uploaded file is left in the source
                // tree.
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                // The pattern t9?.jpg matches only the files this test uploaded (t9a, t9b, t9c);
                // the existence check avoids a DirectoryNotFoundException when the folder was
                // never created.
                foreach (var file in Directory.Exists(erp) ? Directory.GetFiles(erp, "t9?.jpg") : new string[0])
                    File.Delete(file);
            }
        }
    }
}
