// Stand-in for the request/response item of the JD (京东) / Douyin (抖音) receiver privacy
// client, whose service cannot be reached from here.

namespace Torvoza.Kingshop.Api.JDSafe
{
    /// <summary>
    /// 京东/抖音收件人敏感信息
    /// </summary>
    public class orderSensitiveInfo
    {
        /// <summary>对应单号（请求中为零售单号，按平台单号查询时为平台单号）</summary>
        public string orders_no { get; set; }
        /// <summary>平台单号</summary>
        public string eorderid { get; set; }
        /// <summary>订单地址ID</summary>
        public string oaid { get; set; }
        public string receiver_name { get; set; }
        public string receiver_mobile { get; set; }
        public string receiver_telephone { get; set; }
        public string receiver_address { get; set; }
    }
}
