// Stand-in: the request/response item of the AiKuCun (爱库存, 30) decryption service, which cannot
// be reached from here. Shape taken from AiKuCunSafeController.cs.
namespace Torvoza.Kingshop.Api.AiKuCunSafe
{
    /// <summary>
    /// 爱库存解密请求/返回项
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
