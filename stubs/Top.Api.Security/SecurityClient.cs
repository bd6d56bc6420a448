// Stand-in for SecurityClient of the Taobao TOP SDK security module (Top.Api.Security), which
// cannot be reached from here. Its cipher text is "<m><index><m><sealed><m>": the 16-character
// search index of the plain text (PlatformCipher.Index) and the keyed PlatformCipher.Seal of it,
// with the mark m = '$' for the "phone" type and '~' for every other ("simple") type.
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
            return PlatformCipher.WrappedIndex(Mark(type), data) != null;
        }

        /// <summary>
        /// Encrypts the plain text under the key, in the shape of the type.
        /// </summary>
        internal static string Encrypt(string key, string plain, string type)
        {
            return PlatformCipher.Wrap(Mark(type), Platform, key, plain);
        }

        /// <summary>
        /// Decrypts cipher text of Encrypt of the same type; empty for anything else or another key.
        /// </summary>
        internal static string Decrypt(string key, string data, string type)
        {
            return PlatformCipher.Unwrap(Mark(type), Platform, key, data) ?? "";
        }

        private static char Mark(string type)
        {
            return type == "phone" ? '$' : '~';
        }
    }
}
