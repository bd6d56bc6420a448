// Stand-in: the XiaoHongShu (小红书, 23) ciphertext helper of the platform SDK, which cannot be reached
// from here. XiaoHongShu ciphertext of this stand-in is
// "#" + PlatformCipher.Index("XiaoHongShu", plain) + "#" + PlatformCipher.Seal("XiaoHongShu", key, plain) + "#",
// key = the shop id (KSCustomer_ID), or the AccessToken for a client made from AppId/AppSecret/AccessToken.
using PlatformStubs;

namespace Torvoza.Kingshop.Api.XiaoHongShuSafe
{
    /// <summary>
    /// 小红书密文工具
    /// </summary>
    public class ApiEncryptClient
    {
        /// <summary>
        /// 是否小红书密文（"#索引#密封#"）
        /// </summary>
        public static bool IsEncryptData(string value)
        {
            return PlatformCipher.WrappedIndex('#', value) != null;
        }

        /// <summary>
        /// 用店铺ID（或 AccessToken）打开密文；不是该键的密文时返回空字符串
        /// </summary>
        internal static string Open(string key, string value)
        {
            return PlatformCipher.Unwrap('#', "XiaoHongShu", key, value) ?? "";
        }

    }
}
