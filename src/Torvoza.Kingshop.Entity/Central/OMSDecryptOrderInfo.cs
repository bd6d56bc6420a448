namespace Torvoza.Kingshop.Entity.Central
{
    /// <summary>
    /// 中台（OMS）解密请求
    /// </summary>
    public class OMSDecryptOrderInfo
    {
        /// <summary>
        /// 订单 OAID
        /// </summary>
        public string oaid { get; set; }

        /// <summary>
        /// 平台单号
        /// </summary>
        public string EorderId { get; set; }

        /// <summary>
        /// 店铺ID
        /// </summary>
        public string ksCustomer_ID { get; set; }

        /// <summary>
        /// OMS 模板编码（taobao、E3、jushuitan 等）
        /// </summary>
        public string platformCode { get; set; }

        /// <summary>
        /// 平台ID
        /// </summary>
        public string platformID { get; set; }
    }
}
