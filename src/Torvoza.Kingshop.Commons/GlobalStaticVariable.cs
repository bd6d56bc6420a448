namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// 全局静态设置
    /// </summary>
    public static class GlobalStaticVariable
    {
        /// <summary>
        /// Common.Decode 的密钥（16 个字符，AES-128）
        /// </summary>
        public static string SetKEY { get; } = "PLACEHOLDER_KEY1";

        /// <summary>
        /// Common.Decode 的向量（16 个字符）
        /// </summary>
        public static string SetVI { get; } = "PLACEHOLDER_IV01";
    }
}
