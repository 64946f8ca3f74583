/*
 * Saves colours, sizes and the 16 attribute lists through their Edit APIs: each code is added
 * first and then saved again under a new name. The name is then read back from that list's
 * download. Name asks for the download with lasttimestamp 0 and maps a DM column to its MC column.
 */
using System.Linq;
using Xunit;

namespace API.Web.Tests
{
    /// <summary>
    /// Colours, sizes and the 16 goods attributes added and changed from the app
    /// </summary>
    public class DimensionEditTests : JobTest
    {
        /// <summary>The name of a code in a download (GGDM → GGMC, SXDM → SXMC)</summary>
        private static string Name(string download, string column, string code)
        {
            // Single fails the test if the code is missing from the download or appears more than
            // once.
            return (string)Get(download + "?lasttimestamp=0")["Data"]["rows"].Single(r => (string)r[column] == code)[column.Replace("DM", "MC")];
        }

        [Fact]
        public void Colours_sizes_and_attributes_are_added_and_changed()
        {
            Assert.Equal("success", (string)Post("api/ColorApi/Edit", new { form = new { GGDM = "03", GGMC = "黄", RGB = "#FF0" } })["RetType"]);
            // The second save of code 03 sends no RGB and only changes the name.
            Assert.Equal("success", (string)Post("api/ColorApi/Edit", new { form = new { GGDM = "03", GGMC = "明黄" } })["RetType"]);
            Assert.Equal("明黄", Name("api/ColorApi/GetDifferenceForColor", "GGDM", "03"));

            Assert.Equal("success", (string)Post("api/SizeApi/Edit", new { form = new { GGDM = "L", GGMC = "大", GGWZ2 = 3 } })["RetType"]);
            Assert.Equal("success", (string)Post("api/SizeApi/Edit", new { form = new { GGDM = "L", GGMC = "加大" } })["RetType"]);
            Assert.Equal("加大", Name("api/SizeApi/GetDifferenceForSize", "GGDM", "L"));

            for (int n = 1; n <= 16; n++)
            {
                var added = Post("api/FJSXApi/EditForFJSX" + n, new { form = new { SXDM = "", SXMC = "棉", IsNew = 1 } });
                // An empty SXDM with IsNew 1 comes back as 001 in each of the 16 lists, so each
                // list numbers its codes on its own.
                Assert.Equal("001", (string)added["Data"]["SXDM"]);
                Post("api/FJSXApi/EditForFJSX" + n, new { form = new { SXDM = "001", SXMC = "纯棉", IsNew = 0 } });
                Assert.Equal("纯棉", Name("api/FJSXApi/GetDifferenceForFJSX" + n, "SXDM", "001"));
            }
        }
    }
}
