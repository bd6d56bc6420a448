// Stand-in for SecurityClient of the Taobao TOP SDK security module (Top.Api.Security), which
// cannot be reached from here. Its cipher text is "<m><index><m><sealed><m>": the 16-character
// search index of the plain text (PlatformCipher.Index) and the keyed PlatformCipher.Seal of it,
// with the mark m = '$' for the "phone" type and '~' for every other ("simple") type.
using System.Text.RegularExpressions;
using PlatformStubs;

namespace Top.Api.Security
{
    /// <summary>
    /// 淘宝安全客户端（替身）
    /// </summary>
    public class SecurityClient
    {
        private const string Platform = "taobao";

        /// <summary>
        /// 是否为指定类型（phone / simple）的密文
        /// </summary>
        public static bool IsEncryptData(string data, string type)
        {
            return Sealed(data, type) != null;
        }

        /// <summary>
        /// Encrypts the plain text under the key, in the shape of the type.
        /// </summary>
        internal static string Encrypt(string key, string plain, string type)
        {
            string mark = Mark(type);
            return mark + PlatformCipher.Index(Platform, plain) + mark + PlatformCipher.Seal(Platform, key, plain) + mark;
        }

        /// <summary>
        /// Decrypts cipher text of Encrypt of the same type; empty for anything else or another key.
        /// </summary>
        internal static string Decrypt(string key, string data, string type)
        {
            string sealedText = Sealed(data, type);
            return sealedText == null ? "" : PlatformCipher.Open(Platform, key, sealedText) ?? "";
        }

        /// <summary>
        /// The sealed part of cipher text of the type, or null.
        /// </summary>
        private static string Sealed(string data, string type)
        {
            string mark = Regex.Escape(Mark(type));
            Match match = Regex.Match(data ?? "", "^" + mark + PlatformCipher.IndexPattern + mark + "(" + PlatformCipher.SealedPattern + ")" + mark + "$");
            return match.Success ? match.Groups[1].Value : null;
        }

        private static string Mark(string type)
        {
            return type == "phone" ? "$" : "~";
        }
    }
}
