using System.Security.Cryptography;
using System.Text;

namespace Grady.Utils
{
    /// <summary>
    /// 加密: a one-way digest of a password, compared with the stored BSUSER.PASSWORD
    /// </summary>
    public static class GEncypt
    {
        /// <summary>
        /// 加密: MD5 of the UTF-8 text, as 32 upper-case hex digits
        /// </summary>
        public static string Encrypt(string text)
        {
            using (var md5 = MD5.Create())
            {
                var sb = new StringBuilder(32);
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty)))
                    sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
        }
    }
}
