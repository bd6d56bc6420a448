// Stand-in: the 1688 (14) logistics receiver decrypt client
// (com.alibaba.logistics/alibaba.trade.logisticsRecevier.decrypt), which cannot be reached from
// here. It answers from the shop's orders in PlatformOrderStore (platform 14, Oaid = caid).
using PlatformStubs;
using Torvoza.Kingshop.Entity._1688;

namespace Torvoza.Kingshop.Api._1688Safe
{
    /// <summary>
    /// 1688 物流收件人解密客户端（按店铺）
    /// </summary>
    public class ApiEncryptClient
    {
        private readonly string ksCustomerID;

        public ApiEncryptClient(string ksCustomerID)
        {
            this.ksCustomerID = ksCustomerID;
        }

        /// <summary>
        /// 按订单号和 caid 解密收件人；本店没有这笔带该 caid 的订单时返回 null。
        /// 平台订单的地址在 Address，区、镇在 Area、Town（未给出时为空；给出虚拟号时手机为虚拟号）
        /// </summary>
        public OrderModel EncryptValueByCaid(string eOrderID, string caid)
        {
            PlatformOrder order = PlatformOrderStore.Find(14, eOrderID);
            if (order == null || order.KSCustomerID != ksCustomerID || string.IsNullOrWhiteSpace(caid) || order.Oaid != caid)
            {
                return null;
            }
            return new OrderModel
            {
                ContactPerson = order.ReceiverName,
                Mobile = string.IsNullOrWhiteSpace(order.VirtualMobile) ? order.ReceiverMobile : order.VirtualMobile,
                Phone = order.ReceiverPhone,
                Address = order.ReceiverAddress,
                Area = order.ReceiverArea ?? "",
                Town = order.ReceiverTown ?? ""
            };
        }
    }
}
