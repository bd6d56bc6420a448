using System;

namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// 接口调用日志中一个订单的请求参数
    /// </summary>
    public class ApiParameterModel
    {
        /// <summary>
        /// 平台单号
        /// </summary>
        public string EOrderID { get; set; }

        /// <summary>
        /// 店铺ID
        /// </summary>
        public string KSCustomer_ID { get; set; }

        /// <summary>
        /// 平台ID
        /// </summary>
        public string PlatformID { get; set; }

        /// <summary>
        /// 零售单号
        /// </summary>
        public string RetailOrderID { get; set; }

        /// <summary>
        /// 所属那次接口调用的 guid（未调用前为 Guid.Empty）
        /// </summary>
        public Guid guid { get; set; }

        /// <summary>
        /// 是否取得结果
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// 请求时间
        /// </summary>
        public DateTime RequestDateTime { get; set; }

        /// <summary>
        /// 请求参数（JSON）
        /// </summary>
        public string RequestParam { get; set; }

        /// <summary>
        /// 返回结果（JSON）
        /// </summary>
        public string Result { get; set; }

        /// <summary>
        /// 第三方接口名称
        /// </summary>
        public string ThirdApiName { get; set; }
    }
}
