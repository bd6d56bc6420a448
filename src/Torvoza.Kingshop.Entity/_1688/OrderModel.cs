namespace Torvoza.Kingshop.Entity._1688
{
    /// <summary>
    /// 1688 解密后的收件信息
    /// </summary>
    public class OrderModel
    {
        /// <summary>
        /// 手机
        /// </summary>
        public string Mobile { get; set; }

        /// <summary>
        /// 电话
        /// </summary>
        public string Phone { get; set; }

        /// <summary>
        /// 区
        /// </summary>
        public string Area { get; set; }

        /// <summary>
        /// 镇/街道
        /// </summary>
        public string Town { get; set; }

        /// <summary>
        /// 详细地址
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// 收件人
        /// </summary>
        public string ContactPerson { get; set; }
    }
}
