// Stand-in: the request/response item of the XiaoHongShu (小红书, 23) decryption service, which cannot
// be reached from here. Shape taken from XiaoHongShuSafeController.cs.
namespace Torvoza.Kingshop.Api.XiaoHongShuSafe
{
    /// <summary>
    /// 小红书解密请求/返回项
    /// </summary>
    public class orderSensitiveInfo
    {
        /// <summary>
        /// 关联键（RetailOrderID），返回项按它回写
        /// </summary>
        public string OrderNo { get; set; }

        /// <summary>
        /// 平台订单号
        /// </summary>
        public string EOrderID { get; set; }

        public string ReceiverName { get; set; }

        public string ReceiverMobile { get; set; }

        public string ReceiverPhone { get; set; }

        public string ReceiverAddress { get; set; }
    }
}
