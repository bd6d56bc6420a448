// Stand-in for the JD (京东) TDE client of the Jd.ACES SDK, which cannot be reached from here.
// Its cipher text is "<index>|<sealed>": the 16-character search index of the plain text
// (PlatformCipher.Index) and the keyed PlatformCipher.Seal of it. Douyin (抖音) shares it.
using System.Text;
using System.Text.RegularExpressions;
using PlatformStubs;

namespace Jd.ACES
{
    /// <summary>
    /// JD TDE 加解密客户端（替身）
    /// </summary>
    public class TDEClient
    {
        private const string Platform = "jd";

        /// <summary>
        /// The only text shape this client writes. Its length is 17 plus a multiple of 4 (at
        /// least 61), so it is never 70 characters long like the newest-version mobile.
        /// </summary>
        private static readonly Regex cipherShape = new Regex("^" + PlatformCipher.IndexPattern + "\\|(" + PlatformCipher.SealedPattern + ")$");

        /// <summary>
        /// 计算明文的检索索引。The stand-in platform has one index key, so the index depends on
        /// the data only; empty data gives the index of the empty text.
        /// </summary>
        public static string CalculateStringIndex(byte[] data, byte[] key)
        {
            return PlatformCipher.Index(Platform, Encoding.UTF8.GetString(data ?? new byte[0]));
        }

        /// <summary>
        /// 是否为本客户端的密文
        /// </summary>
        public static bool isEncryptData(string data)
        {
            return data != null && cipherShape.IsMatch(data);
        }

        /// <summary>
        /// Encrypts the plain text under the key.
        /// </summary>
        internal static string Encrypt(string key, string plain)
        {
            return PlatformCipher.Index(Platform, plain) + "|" + PlatformCipher.Seal(Platform, key, plain);
        }

        /// <summary>
        /// Decrypts cipher text of Encrypt; empty for anything else or another key.
        /// </summary>
        internal static string Decrypt(string key, string data)
        {
            Match match = cipherShape.Match(data ?? "");
            return match.Success ? PlatformCipher.Open(Platform, key, match.Groups[1].Value) ?? "" : "";
        }
    }
}
