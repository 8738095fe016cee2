/*
 * Provides two extension methods that return an MD5 digest as 32 hex characters. The string
 * overload hashes the UTF-8 bytes and writes lowercase, while the byte-array overload writes
 * uppercase, so the same bytes give results that differ only in case.
 */
using System.Security.Cryptography;
using System.Text;

namespace MiddlewareService.Extensions
{

    public static class EncryptionTools
    {

        public static string GetMd5Hash(this string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    // "x2" writes each byte as two lowercase digits, so 10 becomes "0a".
                    sb.Append(hashBytes[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        public static string GetMd5Hash(this byte[] input)
        {
            StringBuilder sb = new StringBuilder();

            // Throws if input is null, since HashData rejects a null array.
            foreach (byte ba in MD5.HashData(input))
            {
                // "X2" writes uppercase digits, so 10 becomes "0A".
                sb.Append($"{ba:X2}");
            }

            return sb.ToString();
        }
    }
}
