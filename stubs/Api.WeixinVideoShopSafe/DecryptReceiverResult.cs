// Stand-in: the answer of the WeChat Channels shop (微信视频号小店, 44) sensitive-info decode call
// (channels/ec/order/sensitiveinfo/decode), which cannot be reached from here.
namespace Torvoza.Kingshop.Api.WeixinVideoShopSafe
{
    /// <summary>
    /// 视频号小店订单收件信息解码结果
    /// </summary>
    public class DecryptReceiverResult
    {
        public string ReceiverName { get; set; }

        public string ReceiverMobile { get; set; }

        public string ReceiverPhone { get; set; }

        public string ReceiverAddress { get; set; }
    }
}
