// Stand-in for the request and response models of the Pinduoduo ARK gateway's wms.order.send
// call, whose service cannot be reached from here. Fields marked 必填 are the ones ARKControl
// requires.
using System.Collections.Generic;

namespace Torvoza.Kingshop.Api.PDDARK
{
    /// <summary>
    /// 推送WMS订单请求
    /// </summary>
    public class WmsOrderSendRequest
    {
        /// 必填
        public Wms_order_send_request wms_order_send_request { get; set; }

        /// <summary>
        /// 订单头
        /// </summary>
        public class Wms_order_send_request
        {
            public string warehouse_code { get; set; }
            public string warehouse_type { get; set; }
            /// 必填
            public string delivery_order_code { get; set; }
            /// 必填
            public string source_platform_code { get; set; }
            /// 必填
            public string source_order_code { get; set; }
            /// 必填
            public string shop_nick { get; set; }
            public string order_time { get; set; }
            public string pay_time { get; set; }
            public int total_amount { get; set; }
            public string seller_message { get; set; }
            public string buyer_message { get; set; }
            /// 必填
            public ReceiverInfo receiverInfo { get; set; }
            /// 必填
            public List<Order_line_list> order_line_list { get; set; }
            /// 必填
            public string token { get; set; }
            /// 必填
            public string customerId { get; set; }
        }

        /// <summary>
        /// 收件人
        /// </summary>
        public class ReceiverInfo
        {
            /// 必填
            public string name { get; set; }
            /// 必填
            public string mobile { get; set; }
            public string phone { get; set; }
            /// 必填
            public ReceiverAddress address { get; set; }
        }

        /// <summary>
        /// 收件地址
        /// </summary>
        public class ReceiverAddress
        {
            public string province { get; set; }
            public string city { get; set; }
            public string district { get; set; }
            /// 必填
            public string detail { get; set; }
        }

        /// <summary>
        /// 商品行
        /// </summary>
        public class Order_line_list
        {
            public string item_id { get; set; }
            public int item_quantity { get; set; }
            public string discount_amount { get; set; }
        }
    }

    /// <summary>
    /// 推送WMS订单应答
    /// </summary>
    public class WmsOrderSendResponse
    {
        public Send_response send_response { get; set; }

        /// <summary>
        /// 应答结果，error_code 与 sub_code 都为 0 表示成功
        /// </summary>
        public class Send_response
        {
            public int error_code { get; set; }
            public int sub_code { get; set; }
        }
    }
}
