namespace Torvoza.Kingshop.Entity.Central
{
    /// <summary>
    /// 中台（OMS）解密结果
    /// </summary>
    public class OMSDecryptOrderResult
    {
        /// <summary>
        /// 详细地址
        /// </summary>
        public string detailAddress { get; set; }

        /// <summary>
        /// 收件人
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// 电话
        /// </summary>
        public string tel { get; set; }

        /// <summary>
        /// 手机
        /// </summary>
        public string mobile { get; set; }
    }
}
