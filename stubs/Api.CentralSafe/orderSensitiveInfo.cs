// Stand-in: the request/response item of the central (中台) encryption service, which cannot be
// reached from here. Shape taken from the KuaiShou, XiaoDian, YouZan, YunMall and TaoBao callers.
using System;

namespace Torvoza.Kingshop.Api.CentralSafe
{
    /// <summary>
    /// 中台加解密请求/返回项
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

        /// <summary>
        /// 查询开始时间（GetEncryptionOrderIdList）
        /// </summary>
        public DateTime? startDate { get; set; }

        /// <summary>
        /// 查询结束时间（GetEncryptionOrderIdList）
        /// </summary>
        public DateTime? endDate { get; set; }
    }
}
