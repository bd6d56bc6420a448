using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// 公共方法：接口日志、店铺凭证解码、正则匹配
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// 新建当前请求的接口日志（ID = SingleInstanceVariable.ApiGuID）并加入 SingleInstanceVariable.ApiLogs
        /// </summary>
        /// <param name="name">日志名称</param>
        public static ApiLogModel GetApiLog(string name)
        {
            ApiLogModel log = new ApiLogModel { ID = SingleInstanceVariable.ApiGuID, Name = name };
            SingleInstanceVariable.ApiLogs.Add(log);
            return log;
        }

        /// <summary>
        /// 解码加密保存的店铺凭证：base64 文本，AES-CBC（key、iv 为 UTF-8 字节）、PKCS7 填充，明文为 UTF-8；
        /// 不是这样编码的值（非 base64 或解不开）返回 ""
        /// </summary>
        /// <param name="value">编码后的值</param>
        /// <param name="key">密钥（16 个字符）</param>
        /// <param name="iv">向量（16 个字符）</param>
        public static string Decode(string value, string key, string iv)
        {
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = Encoding.UTF8.GetBytes(key);
                    byte[] plain = aes.DecryptCbc(Convert.FromBase64String(value), Encoding.UTF8.GetBytes(iv), PaddingMode.PKCS7);
                    return Encoding.UTF8.GetString(plain);
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 正则匹配（Regex.IsMatch）
        /// </summary>
        /// <param name="input">文本</param>
        /// <param name="pattern">正则表达式</param>
        public static bool IsMatch(string input, string pattern)
        {
            return Regex.IsMatch(input, pattern);
        }
    }
}
