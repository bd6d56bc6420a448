// Stand-in: the request/response item of the VIP.com marketplace (唯品会MP, 35) encryption service,
// which cannot be reached from here. Shape taken from VIPMarketPlaceSafeController.cs.
namespace Torvoza.Kingshop.Api.VIPMarketPlaceSafe
{
    /// <summary>
    /// 唯品会MP加解密请求/返回项
    /// </summary>
    public class orderSensitiveInfo
    {
        /// <summary>
        /// 关联键（RetailOrderID），返回项按它回写
        /// </summary>
        public string orders_no { get; set; }

        /// <summary>
        /// 平台订单号
        /// </summary>
        public string eorderid { get; set; }

        public string receiver_name { get; set; }

        public string receiver_mobile { get; set; }

        public string receiver_telephone { get; set; }

        public string receiver_address { get; set; }

        /// <summary>
        /// 失败说明（解密失败时非空）
        /// </summary>
        public string KeyWordByText { get; set; }
    }
}
