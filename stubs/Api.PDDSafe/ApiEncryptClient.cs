// Stand-in for the Pinduoduo (拼多多, PlatformID 29) cipher helper, whose SDK cannot be reached
// from here. Its cipher text is "<m><index><m><sealed><m>1<m><m>": the 16-character search index
// of the plain text (PlatformCipher.Index), the keyed PlatformCipher.Seal of it and the key
// version 1, with the mark m = '#' for names and addresses and '$' for mobiles and phones.
using System.Text.RegularExpressions;
using PlatformStubs;

namespace Torvoza.Kingshop.Api.PDDSafe
{
    /// <summary>
    /// 拼多多密文工具（替身）
    /// </summary>
    public class ApiEncryptClient
    {
        private const string Platform = "pdd";

        private static readonly Regex cipherShape = new Regex("^(?<m>[#$])" + PlatformCipher.IndexPattern + "\\k<m>(?<sealed>" + PlatformCipher.SealedPattern + ")\\k<m>1\\k<m>\\k<m>$");

        /// <summary>
        /// 是否为拼多多密文
        /// </summary>
        public static bool isEncryptData(string value)
        {
            return value != null && cipherShape.IsMatch(value);
        }

        /// <summary>
        /// The search index of the plain text as the platform returns it: "&lt;m&gt;&lt;index&gt;&lt;m&gt;".
        /// </summary>
        internal static string Index(string plain, char mark)
        {
            return mark + PlatformCipher.Index(Platform, plain) + mark;
        }

        /// <summary>
        /// Encrypts the plain text under the key.
        /// </summary>
        internal static string Encrypt(string key, string plain, char mark)
        {
            return Index(plain, mark) + PlatformCipher.Seal(Platform, key, plain) + mark + "1" + mark + mark;
        }

        /// <summary>
        /// Decrypts cipher text of Encrypt; empty for anything else or another key.
        /// </summary>
        internal static string Decrypt(string key, string data)
        {
            Match match = cipherShape.Match(data ?? "");
            return match.Success ? PlatformCipher.Open(Platform, key, match.Groups["sealed"].Value) ?? "" : "";
        }
    }
}
