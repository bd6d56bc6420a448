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
            return Parts(value) != null;
        }

        /// <summary>
        /// 用店铺ID打开密文；不是本店密文时返回空字符串
        /// </summary>
        internal static string Open(string ksCustomerID, string value)
        {
            string[] parts = Parts(value);
            string plain = parts == null ? null : PlatformCipher.Open("AiKuCun", ksCustomerID, parts[2]);
            return plain != null && PlatformCipher.Index("AiKuCun", plain) == parts[1] ? plain : "";
        }

        private static string[] Parts(string value)
        {
            string[] parts = (value ?? "").Split('#');
            return parts.Length == 4 && parts[0] == "" && parts[1].Length == 16 && parts[2].Length >= 44 && parts[3] == "" ? parts : null;
        }
    }
}
