// Stand-in: the WeChat Channels shop (微信视频号小店, 44) sensitive-info client, which cannot be
// reached from here. It answers from the shop's orders in PlatformOrderStore (platform 44).
using PlatformStubs;

namespace Torvoza.Kingshop.Api.WeixinVideoShopSafe
{
    /// <summary>
    /// 视频号小店敏感信息客户端（按店铺）
    /// </summary>
    public class ApiEncryptClient
    {
        private readonly string ksCustomerID;

        public ApiEncryptClient(string ksCustomerID)
        {
            this.ksCustomerID = ksCustomerID;
        }

        /// <summary>
        /// 解码一笔订单的收件信息；不是本店的订单时返回 null（给出虚拟号时手机为虚拟号）
        /// </summary>
        public DecryptReceiverResult Decrypt(string encryptOrderID)
        {
            PlatformOrder order = PlatformOrderStore.Find(44, encryptOrderID);
            if (order == null || order.KSCustomerID != ksCustomerID)
            {
                return null;
            }
            return new DecryptReceiverResult
            {
                ReceiverName = order.ReceiverName,
                ReceiverMobile = string.IsNullOrWhiteSpace(order.VirtualMobile) ? order.ReceiverMobile : order.VirtualMobile,
                ReceiverPhone = order.ReceiverPhone,
                ReceiverAddress = order.ReceiverAddress
            };
        }
    }
}
