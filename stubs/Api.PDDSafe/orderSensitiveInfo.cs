// Stand-in for the request/response item of the Pinduoduo (拼多多, PlatformID 29) receiver
// privacy client, whose service cannot be reached from here.

namespace Torvoza.Kingshop.Api.PDDSafe
{
    /// <summary>
    /// 拼多多收件人敏感信息
    /// </summary>
    public class orderSensitiveInfo
    {
        /// <summary>零售单号</summary>
        public string orders_no { get; set; }
        /// <summary>平台单号</summary>
        public string eorderid { get; set; }
        public string receiver_name { get; set; }
        public string receiver_mobile { get; set; }
        public string receiver_telephone { get; set; }
        public string receiver_address { get; set; }
        /// <summary>解密失败说明</summary>
        public string KeyWordByText { get; set; }
    }
}
