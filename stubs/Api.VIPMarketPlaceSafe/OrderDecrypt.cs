// Stand-in: the VIP.com marketplace (唯品会MP, 35) encryption service, which cannot be reached from
// here. It seals and opens the enc_v2 ciphertext described in ApiEncryptClient.cs with the shop's
// session key; the app credentials are accepted and not needed.
using System;
using System.Collections.Generic;
using System.Linq;
using PlatformStubs;

namespace Torvoza.Kingshop.Api.VIPMarketPlaceSafe
{
    /// <summary>
    /// 唯品会MP加解密客户端
    /// </summary>
    public class OrderDecrypt
    {
        public OrderDecrypt(string appKey, string appSecret, string serviceUrl)
        {
        }

        /// <summary>
        /// 明文的检索索引，等于 ApiEncryptClient.GetIndexData(EncryptValue 的密文)
        /// </summary>
        public List<orderSensitiveInfo> CalculateStringIndex(string sessionKey, List<orderSensitiveInfo> infos)
        {
            return (infos ?? new List<orderSensitiveInfo>()).Select(i => Answer(i, v => string.IsNullOrWhiteSpace(v) ? v : PlatformCipher.Index("VIPMarketPlace", v))).ToList();
        }

        /// <summary>
        /// 解密；打不开的字段返回空字符串，并在 KeyWordByText 写明失败
        /// </summary>
        public List<orderSensitiveInfo> DecryptValue(string sessionKey, List<orderSensitiveInfo> infos)
        {
            List<orderSensitiveInfo> result = new List<orderSensitiveInfo>();
            foreach (orderSensitiveInfo info in infos ?? new List<orderSensitiveInfo>())
            {
                bool failed = false;
                orderSensitiveInfo item = Answer(info, v =>
                {
                    if (string.IsNullOrWhiteSpace(v))
                    {
                        return v;
                    }
                    string plain = ApiEncryptClient.Open(sessionKey, v);
                    failed = failed || plain == null;
                    return plain ?? "";
                });
                if (failed)
                {
                    item.KeyWordByText = "密文无法用该会话密钥解密";
                }
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// 加密；空值原样返回
        /// </summary>
        public List<orderSensitiveInfo> EncryptValue(string sessionKey, List<orderSensitiveInfo> infos)
        {
            return (infos ?? new List<orderSensitiveInfo>()).Select(i => Answer(i, v => ApiEncryptClient.Seal(sessionKey, v))).ToList();
        }

        /// <summary>
        /// 按 orders_no/eorderid 回答一项，四个收件字段经 field 换算
        /// </summary>
        private static orderSensitiveInfo Answer(orderSensitiveInfo info, Func<string, string> field)
        {
            return new orderSensitiveInfo
            {
                orders_no = info.orders_no,
                eorderid = info.eorderid,
                receiver_name = field(info.receiver_name),
                receiver_mobile = field(info.receiver_mobile),
                receiver_telephone = field(info.receiver_telephone),
                receiver_address = field(info.receiver_address)
            };
        }
    }
}
