// Stand-in: the XiaoHongShu (小红书, 23) decryption service, which cannot be reached from here. It
// opens the ciphertext described in ApiEncryptClient.cs with the shop id as key (the AccessToken
// for a client made from app credentials).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using PlatformStubs;

namespace Torvoza.Kingshop.Api.XiaoHongShuSafe
{
    /// <summary>
    /// 小红书解密客户端
    /// </summary>
    public class OrderDecrypt
    {
        private readonly string key;

        public OrderDecrypt(string ksCustomerID)
        {
            this.key = ksCustomerID;
        }

        /// <summary>
        /// 由应用凭据建客户端，AccessToken 代表授权店铺，作为密钥
        /// </summary>
        public OrderDecrypt(string appId, string appSecret, string accessToken)
        {
            this.key = accessToken;
        }

        /// <summary>
        /// 由店铺表建客户端，取首行 KSCustomer_ID（无表时为空）
        /// </summary>
        public OrderDecrypt(DataTable dtKSCust)
        {
            this.key = dtKSCust != null && dtKSCust.Rows.Count > 0 && dtKSCust.Columns.Contains("KSCustomer_ID") ? Convert.ToString(dtKSCust.Rows[0]["KSCustomer_ID"]) : "";
        }

        /// <summary>
        /// 解密；打不开的字段返回空字符串
        /// </summary>
        public List<orderSensitiveInfo> DecryptValue(bool isSensitive, string actionType, string appUserID, List<orderSensitiveInfo> infos, Guid guid)
        {
            return Answer(infos, v => string.IsNullOrWhiteSpace(v) ? v : ApiEncryptClient.Open(key, v));
        }

        /// <summary>
        /// 明文的检索索引 PlatformCipher.Index("XiaoHongShu", 明文)，即 GetIndexData 从密文取出的部分
        /// </summary>
        public List<orderSensitiveInfo> SearchValue(List<orderSensitiveInfo> infos)
        {
            return Answer(infos, v => string.IsNullOrWhiteSpace(v) ? v : PlatformCipher.Index("XiaoHongShu", v));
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
