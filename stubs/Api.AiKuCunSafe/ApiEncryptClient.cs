// Stand-in: the AiKuCun (爱库存, 30) ciphertext helper of the platform SDK, which cannot be reached
// from here. AiKuCun ciphertext of this stand-in is
// "#" + PlatformCipher.Index("AiKuCun", plain) + "#" + PlatformCipher.Seal("AiKuCun", shop id, plain) + "#".
using PlatformStubs;

namespace Torvoza.Kingshop.Api.AiKuCunSafe
{
    /// <summary>
    /// 爱库存密文工具
    /// </summary>
    public class ApiEncryptClient
    {
        /// <summary>
        /// 是否爱库存密文（"#索引#密封#"）
        /// </summary>
        public static bool IsEncryptData(string value)
        {
            return PlatformCipher.WrappedIndex('#', value) != null;
        }

        /// <summary>
        /// 用店铺ID打开密文；不是本店密文时返回空字符串
        /// </summary>
        internal static string Open(string ksCustomerID, string value)
        {
            return PlatformCipher.Unwrap('#', "AiKuCun", ksCustomerID, value) ?? "";
        }

    }
}
