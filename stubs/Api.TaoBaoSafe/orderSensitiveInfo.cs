// Stand-in for the request/response item of the Taobao (淘宝, PlatformID 1) receiver privacy
// client, whose service cannot be reached from here.
using System;

namespace Torvoza.Kingshop.Api.TaoBaoSafe
{
    /// <summary>
    /// 淘宝收件人/买家敏感信息
    /// </summary>
    public class orderSensitiveInfo
    {
        /// <summary>零售单号</summary>
        public string OrderNo { get; set; }
        /// <summary>平台单号（tid）</summary>
        public string EOrderId { get; set; }
        /// <summary>订单地址ID</summary>
        public string OAID { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverMobile { get; set; }
        public string ReceiverPhone { get; set; }
        public string ReceiverAddress { get; set; }
        public string BuyerNick { get; set; }
        public string BuyerAlipayNo { get; set; }
        public string BuyerEmail { get; set; }
        /// <summary>含OAID无法解密的买家字段</summary>
        public bool IsNotOaidDecryptField { get; set; }
        /// <summary>手工修改过收货人</summary>
        public bool IsManualUpdateReceiverInfo { get; set; }
        /// <summary>拆分订单</summary>
        public bool IsSplit { get; set; }
        /// <summary>订单类型 0-正常订单 1-换货订单</summary>
        public int OrderType { get; set; }
        /// <summary>隐私场景</summary>
        public string Scene { get; set; }
        /// <summary>虚拟号有效天数</summary>
        public int SecretNoDays { get; set; }
        /// <summary>虚拟号到期时间</summary>
        public DateTime? Secret_no_expire_time { get; set; }
        /// <summary>隐私保护标识</summary>
        public string Privacy_protection { get; set; }
        public DateTime? startDate { get; set; }
        public DateTime? endDate { get; set; }
    }
}
