using System.Configuration;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Web;

namespace Grady.Utils
{
    /// <summary>
    /// 商品图片: the pictures of a goods item in ~/GoodsImages/{spdm}/, and their copy in the ERP's ("3000J") picture
    /// folder, named by appSetting ImageFolder3000J (a folder path or ~/ path; no copy when it is empty)
    /// </summary>
    public static class ImageUtil
    {
        /// <summary>
        /// 最大边长 of a stored picture
        /// </summary>
        public const int MaxSide = 1200;

        /// <summary>
        /// The goods item's picture folder
        /// </summary>
        public static string GoodsFolder(string spdm)
        {
            return Path.Combine(HttpContext.Current.Server.MapPath("~/GoodsImages/"), spdm);
        }

        /// <summary>
        /// The ERP's picture folder, null when not configured
        /// </summary>
        public static string Folder3000J
        {
            get
            {
                string folder = ConfigurationManager.AppSettings["ImageFolder3000J"];
                if (string.IsNullOrEmpty(folder))
                    return null;
                return folder.StartsWith("~/") ? HttpContext.Current.Server.MapPath(folder) : folder;
            }
        }

        /// <summary>
        /// 缩小: a picture larger than MaxSide is scaled down in place (JPEG)
        /// </summary>
        public static void ResizeImage(string spdm, string fileName)
        {
            string path = Path.Combine(GoodsFolder(spdm), fileName);
            Bitmap resized;
            using (var image = Image.FromFile(path))
            {
                double scale = (double)MaxSide / System.Math.Max(image.Width, image.Height);
                if (scale >= 1)
                    return;
                resized = new Bitmap(image, (int)(image.Width * scale), (int)(image.Height * scale));
            }
            using (resized)
                resized.Save(path, ImageFormat.Jpeg);
        }

        /// <summary>
        /// 复制到3000J: the ERP's picture folder gets a copy of the saved picture
        /// </summary>
        public static void CopyImageTo3000J(string savedPath, string fileName)
        {
            string folder = Folder3000J;
            if (folder == null)
                return;
            Directory.CreateDirectory(folder);
            File.Copy(savedPath, Path.Combine(folder, fileName), true);
        }

        /// <summary>
        /// 水印: the text written at the picture's bottom left
        /// </summary>
        public static void CreateWatermark(string spdm, string fileName, string text)
        {
            string path = Path.Combine(GoodsFolder(spdm), fileName);
            Bitmap marked;
            using (var image = Image.FromFile(path))
                marked = new Bitmap(image);
            using (marked)
            {
                using (var g = Graphics.FromImage(marked))
                using (var font = new Font(FontFamily.GenericSansSerif, System.Math.Max(12, marked.Height / 20), GraphicsUnit.Pixel))
                using (var brush = new SolidBrush(Color.FromArgb(160, Color.White)))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.DrawString(text, font, brush, 10, marked.Height - font.Height - 10);
                }
                marked.Save(path, ImageFormat.Jpeg);
            }
        }

        /// <summary>
        /// 删除: one picture of the item, or every picture when pic is empty
        /// </summary>
        public static void DeleteFromImageFolder(string spdm, string pic)
        {
            string folder = GoodsFolder(spdm);
            if (!Directory.Exists(folder))
                return;
            if (string.IsNullOrEmpty(pic))
                Directory.Delete(folder, true);
            else if (File.Exists(Path.Combine(folder, pic)))
                File.Delete(Path.Combine(folder, pic));
        }

        /// <summary>
        /// 查找: a picture missing from the item's folder is copied back from the ERP's picture folder
        /// </summary>
        public static void FindImage(string spdm, string picName)
        {
            string path = Path.Combine(GoodsFolder(spdm), picName);
            string folder = Folder3000J;
            if (File.Exists(path) || folder == null || !File.Exists(Path.Combine(folder, picName)))
                return;
            Directory.CreateDirectory(GoodsFolder(spdm));
            File.Copy(Path.Combine(folder, picName), path);
        }
    }
}
