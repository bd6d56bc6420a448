// Stand-in for the Pinduoduo ARK gateway client (credentials and the wms.order.send call), whose
// service cannot be reached from here. What it is sent is kept in PlatformOrderStore.Received.
using System.Linq;
using System.Text.Json;
using PlatformStubs;

namespace Torvoza.Kingshop.Api.PDDARK
{
    /// <summary>
    /// ARK 调用凭证
    /// </summary>
    public class BaseARKApiParam
    {
        /// 必填
        public string client_id { get; set; }
        public string target_client_id { get; set; }
        public string appSecret { get; set; }
    }

    /// <summary>
    /// ARK 网关客户端（替身）
    /// </summary>
    public class ARKControl
    {
        private readonly BaseARKApiParam param;

        public ARKControl(BaseARKApiParam param)
        {
            this.param = param;
        }

        /// <summary>
        /// 推送WMS订单：keeps a copy of the request as ("wms.order.send", WmsOrderSendRequest) and
        /// answers error_code 0 / sub_code 0, or error_code 1 with sub_code the position (from 1)
        /// and sub_msg the name of the first missing 必填 field; the raw answer goes to
        /// resultResponse.
        /// </summary>
        public WmsOrderSendResponse CallARKBySendWMSOrder(WmsOrderSendRequest request, ref string resultResponse)
        {
            PlatformOrderStore.Receive("wms.order.send", JsonSerializer.Deserialize<WmsOrderSendRequest>(JsonSerializer.Serialize(request)));
            WmsOrderSendRequest.Wms_order_send_request body = request?.wms_order_send_request;
            string[][] required =
            {
                new[] { "client_id", param?.client_id },
                new[] { "wms_order_send_request", body == null ? null : "1" },
                new[] { "delivery_order_code", body?.delivery_order_code },
                new[] { "source_platform_code", body?.source_platform_code },
                new[] { "source_order_code", body?.source_order_code },
                new[] { "shop_nick", body?.shop_nick },
                new[] { "receiverInfo.name", body?.receiverInfo?.name },
                new[] { "receiverInfo.mobile", body?.receiverInfo?.mobile },
                new[] { "receiverInfo.address.detail", body?.receiverInfo?.address?.detail },
                new[] { "order_line_list", body?.order_line_list?.Count > 0 ? "1" : null },
                new[] { "token", body?.token },
                new[] { "customerId", body?.customerId }
            };
            int missing = required.ToList().FindIndex(a => string.IsNullOrWhiteSpace(a[1]));
            resultResponse = JsonSerializer.Serialize(new
            {
                send_response = missing < 0
                    ? new { error_code = 0, sub_code = 0, sub_msg = "success" }
                    : new { error_code = 1, sub_code = missing + 1, sub_msg = "missing required field: " + required[missing][0] }
            });
            return JsonSerializer.Deserialize<WmsOrderSendResponse>(resultResponse);
        }
    }
}
