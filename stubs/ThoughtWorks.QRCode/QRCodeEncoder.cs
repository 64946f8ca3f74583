// ThoughtWorks.QRCode: a replacement for the third-party ThoughtWorks.QRCode.dll (not served), not part of the app's own
// code. Only the members WxPayController.MakeQRCode calls; QRCoder does the encoding and draws the Bitmap.
using System;
using System.Drawing;
using System.Text;
using QRCoder;

namespace ThoughtWorks.QRCode.Codec
{
    /// <summary>
    /// 二维码编码器
    /// </summary>
    public class QRCodeEncoder
    {
        public enum ENCODE_MODE { BYTE }

        public enum ERROR_CORRECTION { M }

        public ENCODE_MODE QRCodeEncodeMode { get; set; }

        public ERROR_CORRECTION QRCodeErrorCorrect { get; set; } = ERROR_CORRECTION.M;

        /// <summary>
        /// 版本 1-40; 0 = the smallest that holds the content
        /// </summary>
        public int QRCodeVersion { get; set; }

        /// <summary>
        /// Pixels per module
        /// </summary>
        public int QRCodeScale { get; set; } = 4;

        /// <summary>
        /// Encodes the content's bytes in the given encoding (byte mode) into a black-on-white QR code
        /// </summary>
        public Bitmap Encode(string content, Encoding encoding)
        {
            var level = (QRCodeGenerator.ECCLevel)Enum.Parse(typeof(QRCodeGenerator.ECCLevel), QRCodeErrorCorrect.ToString());
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(content, level, encoding.WebName == "utf-8", false,
                QRCodeGenerator.EciMode.Default, QRCodeVersion == 0 ? -1 : QRCodeVersion))
            using (var code = new QRCoder.QRCode(data))
                return code.GetGraphic(QRCodeScale);
        }
    }
}
