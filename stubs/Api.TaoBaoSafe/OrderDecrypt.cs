// Stand-in for the Taobao (淘宝, PlatformID 1) receiver privacy client (trade details, OAID
// decryption, TOP security encrypt/decrypt/search), whose service cannot be reached from here.
// Cipher text is the shape of Top.Api.Security.SecurityClient under the shop's session key; what
// the platform answers from its own orders comes from PlatformOrderStore.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using PlatformStubs;
using Top.Api.Security;

namespace Torvoza.Kingshop.Api.TaoBaoSafe
{
    /// <summary>
    /// 淘宝收件人加解密客户端（替身）
    /// </summary>
    public class OrderDecrypt
    {
        /// <summary>
        /// 交易详情：the answer {"trade_fullinfo_get_response":{"trade":{...}}} of the trade,
        /// read into the shape of the given object; null for a trade the platform does not hold.
        /// </summary>
        public T Fullinfo<T>(string sessionKey, long tid, T responseShape)
        {
            PlatformOrder order = PlatformOrderStore.Find(1, tid.ToString());
            if (order == null)
            {
                return default(T);
            }
            string json = JsonSerializer.Serialize(new { trade_fullinfo_get_response = new { trade = new { tid = tid, oaid = order.Oaid, status = order.TradeStatus } } });
            return JsonSerializer.Deserialize<T>(json);
        }

        /// <summary>
        /// OAID解密：items whose OAID the platform holds come back with its plain receiver fields
        /// (the virtual number as mobile when the order has one) and the privacy details; all
        /// others, and those with buyer fields, are handed back through outerFields.
        /// </summary>
        public List<orderSensitiveInfo> EncryptValueByOAID(string sessionKey, string sellerNo, List<orderSensitiveInfo> infos, ref List<orderSensitiveInfo> outerFields, Guid guid)
        {
            List<orderSensitiveInfo> result = new List<orderSensitiveInfo>();
            outerFields = new List<orderSensitiveInfo>();
            foreach (orderSensitiveInfo info in infos)
            {
                PlatformOrder order = info.IsNotOaidDecryptField ? null : PlatformOrderStore.FindByOaid(1, info.OAID);
                if (order == null)
                {
                    outerFields.Add(info);
                    continue;
                }
                bool isVirtual = !string.IsNullOrEmpty(order.VirtualMobile);
                result.Add(new orderSensitiveInfo
                {
                    OrderNo = info.OrderNo,
                    EOrderId = info.EOrderId,
                    OAID = info.OAID,
                    ReceiverName = order.ReceiverName,
                    ReceiverMobile = isVirtual ? order.VirtualMobile : order.ReceiverMobile,
                    ReceiverPhone = order.ReceiverPhone,
                    ReceiverAddress = order.ReceiverAddress,
                    Scene = info.Scene,
                    SecretNoDays = info.SecretNoDays,
                    Secret_no_expire_time = DateTime.Now.AddDays(info.SecretNoDays),
                    Privacy_protection = isVirtual ? "1" : "0"
                });
            }
            return result;
        }

        /// <summary>
        /// 解密：each item comes back under its OrderNo with its cipher fields in plain text, empty
        /// where a value is not cipher text of this session key and type.
        /// </summary>
        public List<orderSensitiveInfo> DecryptValue(string sessionKey, List<orderSensitiveInfo> infos)
        {
            return infos.Select(a => Map(a, (v, type) => SecurityClient.Decrypt(sessionKey, v, type))).ToList();
        }

        /// <summary>
        /// 加密：each item comes back under its OrderNo with its non-empty fields as cipher text
        /// under the session key (mobile as "phone", the others as "simple").
        /// </summary>
        public List<orderSensitiveInfo> EncryptValue(string sessionKey, List<orderSensitiveInfo> infos)
        {
            return infos.Select(a => Map(a, (v, type) => SecurityClient.Encrypt(sessionKey, v, type))).ToList();
        }

        /// <summary>
        /// 检索值：the value the StringIndex columns hold for the plain text, which is the cipher
        /// text EncryptValue gives under the same session key (it starts with the search index).
        /// </summary>
        public List<orderSensitiveInfo> SearchValue(string sessionKey, List<orderSensitiveInfo> infos)
        {
            return EncryptValue(sessionKey, infos);
        }

        /// <summary>
        /// The item with every non-empty receiver and buyer field passed through the function
        /// together with its cipher type.
        /// </summary>
        private static orderSensitiveInfo Map(orderSensitiveInfo info, Func<string, string, string> field)
        {
            Func<string, string, string> each = (v, type) => string.IsNullOrEmpty(v) ? v : field(v, type);
            return new orderSensitiveInfo
            {
                OrderNo = info.OrderNo,
                EOrderId = info.EOrderId,
                OAID = info.OAID,
                ReceiverName = each(info.ReceiverName, "simple"),
                ReceiverMobile = each(info.ReceiverMobile, "phone"),
                ReceiverPhone = each(info.ReceiverPhone, "simple"),
                ReceiverAddress = each(info.ReceiverAddress, "simple"),
                BuyerNick = each(info.BuyerNick, "simple"),
                BuyerAlipayNo = each(info.BuyerAlipayNo, "simple"),
                BuyerEmail = each(info.BuyerEmail, "simple")
            };
        }
    }
}
