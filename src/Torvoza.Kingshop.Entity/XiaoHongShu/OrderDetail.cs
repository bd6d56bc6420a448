namespace Torvoza.Kingshop.Entity.XiaoHongShu
{
    /// <summary>
    /// 小红书订单收件信息
    /// </summary>
    public class OrderDetail
    {
        /// <summary>
        /// 包裹号（订单号）
        /// </summary>
        public string package_id { get; set; }

        /// <summary>
        /// 收件人
        /// </summary>
        public string receiver_name { get; set; }

        /// <summary>
        /// 收件人电话
        /// </summary>
        public string receiver_phone { get; set; }

        /// <summary>
        /// 收件地址
        /// </summary>
        public string receiver_address { get; set; }
    }
}
