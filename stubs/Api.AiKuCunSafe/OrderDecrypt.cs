// Stand-in: the AiKuCun (爱库存, 30) decryption service, which cannot be reached from here. It opens
// the ciphertext described in ApiEncryptClient.cs with the shop id as key.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using PlatformStubs;

namespace Torvoza.Kingshop.Api.AiKuCunSafe
{
    /// <summary>
    /// 爱库存解密客户端（按店铺）
    /// </summary>
    public class OrderDecrypt
    {
        private readonly string ksCustomerID;

        public OrderDecrypt(string ksCustomerID)
        {
            this.ksCustomerID = ksCustomerID;
        }

        /// <summary>
        /// 由店铺表建客户端，取首行 KSCustomer_ID（无表时为空）
        /// </summary>
        public OrderDecrypt(DataTable dtKSCust)
        {
            this.ksCustomerID = dtKSCust != null && dtKSCust.Rows.Count > 0 && dtKSCust.Columns.Contains("KSCustomer_ID") ? Convert.ToString(dtKSCust.Rows[0]["KSCustomer_ID"]) : "";
        }

        /// <summary>
        /// 解密；打不开的字段返回空字符串
        /// </summary>
        public List<orderSensitiveInfo> DecryptValue(List<orderSensitiveInfo> infos, Guid guid)
        {
            return Answer(infos, v => string.IsNullOrWhiteSpace(v) ? v : ApiEncryptClient.Open(ksCustomerID, v));
        }

        /// <summary>
        /// 明文的检索索引 PlatformCipher.Index("AiKuCun", 明文)，即密文两个 "#" 之间的部分
        /// </summary>
        public List<orderSensitiveInfo> SearchValue(string orderChannel, List<orderSensitiveInfo> infos)
        {
            return Answer(infos, v => string.IsNullOrWhiteSpace(v) ? v : PlatformCipher.Index("AiKuCun", v));
        }

        private static List<orderSensitiveInfo> Answer(List<orderSensitiveInfo> infos, Func<string, string> field)
        {
            return (infos ?? new List<orderSensitiveInfo>()).Select(i => new orderSensitiveInfo
            {
                OrderNo = i.OrderNo,
                EOrderID = i.EOrderID,
                ReceiverName = field(i.ReceiverName),
                ReceiverMobile = field(i.ReceiverMobile),
                ReceiverPhone = field(i.ReceiverPhone),
                ReceiverAddress = field(i.ReceiverAddress)
            }).ToList();
        }
    }
}
