// Stand-in for the Pinduoduo (拼多多, PlatformID 29) receiver privacy client (encrypt, decrypt,
// search index, waybill usage report), whose service cannot be reached from here. Cipher text is
// the shape of ApiEncryptClient under the shop's session key; reports are kept in
// PlatformOrderStore.Received.
using System;
using System.Collections.Generic;
using System.Linq;
using PlatformStubs;

namespace Torvoza.Kingshop.Api.PDDSafe
{
    /// <summary>
    /// 拼多多收件人加解密客户端（替身）
    /// </summary>
    public class OrderDecrypt
    {
        /// <summary>
        /// 检索索引：each item comes back with the search index of its non-empty fields, the one
        /// PDDSafeController.GetIndexData reads from their cipher text.
        /// </summary>
        public List<orderSensitiveInfo> CalculateStringIndex(List<orderSensitiveInfo> infos, string sessionKey, string serviceUrl)
        {
            return infos.Select(a => Map(a, (v, mark) => ApiEncryptClient.Index(v, mark))).ToList();
        }

        /// <summary>
        /// 面单使用上报：kept as ("pdd.waybill.type.report", (List&lt;string&gt; orders, int type, string sessionKey)).
        /// </summary>
        public void WaybillTypeReport(List<string> eOrderIDs, int type, string sessionKey)
        {
            PlatformOrderStore.Receive("pdd.waybill.type.report", (new List<string>(eOrderIDs), type, sessionKey));
        }

        /// <summary>
        /// 解密：each item comes back under its orders_no with its cipher fields in plain text,
        /// empty where a value is not cipher text of this session key (noted in KeyWordByText).
        /// </summary>
        public List<orderSensitiveInfo> DecryptValue(List<orderSensitiveInfo> infos, string sessionKey, Guid guid, string serviceUrl)
        {
            List<orderSensitiveInfo> result = new List<orderSensitiveInfo>();
            foreach (orderSensitiveInfo info in infos)
            {
                bool failed = false;
                orderSensitiveInfo plain = Map(info, (v, mark) =>
                {
                    string text = ApiEncryptClient.Decrypt(sessionKey, v);
                    failed |= text == "";
                    return text;
                });
                if (failed)
                {
                    plain.KeyWordByText = "密文无法解密";
                }
                result.Add(plain);
            }
            return result;
        }

        /// <summary>
        /// 加密：each item comes back under its orders_no with its non-empty fields as cipher text
        /// under the session key.
        /// </summary>
        public List<orderSensitiveInfo> EncryptValue(List<orderSensitiveInfo> infos, string sessionKey)
        {
            return infos.Select(a => Map(a, (v, mark) => ApiEncryptClient.Encrypt(sessionKey, v, mark))).ToList();
        }

        /// <summary>
        /// The item with every non-empty receiver field passed through the function together with
        /// its mark ('#' name and address, '$' mobile and phone).
        /// </summary>
        private static orderSensitiveInfo Map(orderSensitiveInfo info, Func<string, char, string> field)
        {
            Func<string, char, string> each = (v, mark) => string.IsNullOrEmpty(v) ? v : field(v, mark);
            return new orderSensitiveInfo
            {
                orders_no = info.orders_no,
                eorderid = info.eorderid,
                receiver_name = each(info.receiver_name, '#'),
                receiver_mobile = each(info.receiver_mobile, '$'),
                receiver_telephone = each(info.receiver_telephone, '$'),
                receiver_address = each(info.receiver_address, '#')
            };
        }
    }
}
