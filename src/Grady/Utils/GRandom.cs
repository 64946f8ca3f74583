/*
 * Makes numeric verification codes from a cryptographic random source, one byte per try, keeping
 * only the bytes that map evenly onto the ten digits.
 */
using System.Security.Cryptography;
using System.Text;

namespace Grady.Utils
{
    /// <summary>
    /// 随机数
    /// </summary>
    public static class GRandom
    {
        /// <summary>
        /// 生成验证码: length random digits (0-9), each equally likely
        /// </summary>
        public static string GenVerificationCode(int length)
        {
            var code = new StringBuilder(length);
            var one = new byte[1];
            using (var rng = RandomNumberGenerator.Create())
            {
                while (code.Length < length)
                {
                    rng.GetBytes(one);
                    // Bytes 250 to 255 are skipped because 250 is 25 × 10, so each digit gets
                    // exactly 25 of the kept byte values.
                    if (one[0] < 250)
                        code.Append((char)('0' + one[0] % 10));
                }
            }
            return code.ToString();
        }
    }
}
