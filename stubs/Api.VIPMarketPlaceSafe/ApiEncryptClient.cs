// Stand-in: the VIP.com marketplace (唯品会MP, 35) enc_v2 ciphertext helper of the platform SDK,
// which cannot be reached from here. enc_v2 ciphertext of this stand-in is
// "~" + PlatformCipher.Index("VIPMarketPlace", plain) + "~" + PlatformCipher.Seal("VIPMarketPlace", session key, plain) + "~";
// its index part (GetIndexData) is the text between the first two "~".
using PlatformStubs;

namespace Torvoza.Kingshop.Api.VIPMarketPlaceSafe
{
    /// <summary>
    /// 唯品会MP enc_v2 密文工具
    /// </summary>
    public class ApiEncryptClient
    {
        /// <summary>
        /// enc_v2 密文的索引部分；不是密文时返回空字符串
        /// </summary>
        public static string GetIndexData(string encryptCode)
        {
            return PlatformCipher.WrappedIndex('~', encryptCode) ?? string.Empty;
        }

        /// <summary>
        /// 是否 enc_v2 密文（"~索引~密封~"）
        /// </summary>
        public static bool isEncryptData(string encryptCode)
        {
            return PlatformCipher.WrappedIndex('~', encryptCode) != null;
        }

        /// <summary>
        /// 用会话密钥加密；空值原样返回
        /// </summary>
        internal static string Seal(string sessionKey, string plain)
        {
            return string.IsNullOrWhiteSpace(plain) ? plain : PlatformCipher.Wrap('~', "VIPMarketPlace", sessionKey, plain);
        }

        /// <summary>
        /// 用会话密钥解密；不是该密钥的密文时返回 null
        /// </summary>
        internal static string Open(string sessionKey, string encryptCode)
        {
            return PlatformCipher.Unwrap('~', "VIPMarketPlace", sessionKey, encryptCode);
        }

    }
}
