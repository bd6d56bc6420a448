// Stand-in for the JD (京东, PlatformID 2) / Douyin (抖音, PlatformID 43) receiver privacy client,
// whose service cannot be reached from here. Cipher text is the TDE shape of Jd.ACES.TDEClient
// under the shop's session key; what the platform answers from its own orders comes from
// PlatformOrderStore (orders of platform 2, else 43).
using System;
using System.Collections.Generic;
using System.Linq;
using Jd.ACES;
using PlatformStubs;

namespace Torvoza.Kingshop.Api.JDSafe
{
    /// <summary>
    /// 京东/抖音收件人加解密客户端（替身）
    /// </summary>
    public class OrderDecrypt
    {
        /// <summary>
        /// 按OAID获取收件人信息：answers each item under its orders_no with the platform's cipher
        /// text under the session key (mobile = the virtual number when the order has one), which
        /// DecryptValue turns into plain text; empty fields for an OAID the platform does not hold.
        /// </summary>
        public List<orderSensitiveInfo> GetOAIDAddressList(List<orderSensitiveInfo> infos, string appKey, string appSecret, string sessionKey, string sellerNo, string orderType, string scenesType)
        {
            return infos.Select(a => Map(Held(a.orders_no, p => PlatformOrderStore.FindByOaid(p, a.oaid), true), v => TDEClient.Encrypt(sessionKey, v))).ToList();
        }

        /// <summary>
        /// 解密：each item comes back under its orders_no with its cipher fields in plain text,
        /// empty where a value is not cipher text of this session key.
        /// </summary>
        public List<orderSensitiveInfo> DecryptValue(List<orderSensitiveInfo> infos, string sessionKey)
        {
            return infos.Select(a => Map(a, v => TDEClient.Decrypt(sessionKey, v))).ToList();
        }

        /// <summary>
        /// 最新版解密：plain receiver fields of the orders by platform order number (orders_no),
        /// asked in pages of 9 because the platform takes fewer than 10 numbers per call.
        /// </summary>
        public List<orderSensitiveInfo> GetOrderSensit(List<string> eOrderIDs, string sessionKey)
        {
            List<orderSensitiveInfo> result = new List<orderSensitiveInfo>();
            foreach (string[] page in eOrderIDs.Chunk(9))
            {
                result.AddRange(page.Select(a => Held(a, p => PlatformOrderStore.Find(p, a), false)));
            }
            return result;
        }

        /// <summary>
        /// 最新版手机号：the mobile (the virtual number when the order has one) and phone of each
        /// order, under the order number as sent.
        /// </summary>
        public List<orderSensitiveInfo> GetMobileList(List<long> eOrderIDs, string appKey, string appSecret, string sessionKey, string sellerNo, Guid guid)
        {
            return eOrderIDs.Select(a => Held(a.ToString(), p => PlatformOrderStore.Find(p, a.ToString()), true))
                .Select(a => new orderSensitiveInfo { orders_no = a.orders_no, receiver_mobile = a.receiver_mobile, receiver_telephone = a.receiver_telephone })
                .ToList();
        }

        /// <summary>
        /// 加密：each item comes back under its orders_no with its non-empty fields as cipher text
        /// under the session key.
        /// </summary>
        public List<orderSensitiveInfo> EncryptValue(List<orderSensitiveInfo> infos, string sessionKey)
        {
            return infos.Select(a => Map(a, v => TDEClient.Encrypt(sessionKey, v))).ToList();
        }

        /// <summary>
        /// 抖音手机号加密：the mobile as cipher text under the shop's session key, as the platform
        /// stores it on the shop's orders.
        /// </summary>
        public string EncryptMobileNum(string mobile, string appKey, string appSecret, string sessionKey, string sellerNo)
        {
            return TDEClient.Encrypt(sessionKey, mobile);
        }

        /// <summary>
        /// The item with every non-empty receiver field passed through the function.
        /// </summary>
        private static orderSensitiveInfo Map(orderSensitiveInfo info, Func<string, string> field)
        {
            Func<string, string> each = v => string.IsNullOrEmpty(v) ? v : field(v);
            return new orderSensitiveInfo
            {
                orders_no = info.orders_no,
                eorderid = info.eorderid,
                oaid = info.oaid,
                receiver_name = each(info.receiver_name),
                receiver_mobile = each(info.receiver_mobile),
                receiver_telephone = each(info.receiver_telephone),
                receiver_address = each(info.receiver_address)
            };
        }

        /// <summary>
        /// The plain receiver fields of the order the platform holds (JD first, then Douyin), under
        /// the given orders_no; empty fields when it holds none.
        /// </summary>
        private static orderSensitiveInfo Held(string ordersNo, Func<int, PlatformOrder> find, bool virtualMobile)
        {
            PlatformOrder order = find(2) ?? find(43) ?? new PlatformOrder();
            return new orderSensitiveInfo
            {
                orders_no = ordersNo,
                receiver_name = order.ReceiverName ?? "",
                receiver_mobile = (virtualMobile && !string.IsNullOrEmpty(order.VirtualMobile) ? order.VirtualMobile : order.ReceiverMobile) ?? "",
                receiver_telephone = order.ReceiverPhone ?? "",
                receiver_address = order.ReceiverAddress ?? ""
            };
        }
    }
}
