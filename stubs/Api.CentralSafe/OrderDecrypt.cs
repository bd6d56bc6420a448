// Stand-in: the central (中台) encryption service of KuaiShou (39), XiaoDian (36), YouZan (20) and
// YunMall (42), and its third-party OMS decryption for Taobao, cannot be reached from here. This
// client seals with PlatformCipher under platform "Central" + platformID and key = shop id, and
// answers OMS questions from PlatformOrderStore.
using System;
using System.Collections.Generic;
using System.Linq;
using PlatformStubs;
using Torvoza.Kingshop.Entity.Central;

namespace Torvoza.Kingshop.Api.CentralSafe
{
    /// <summary>
    /// 中台加解密客户端。密文形状随平台：
    /// 20 有赞 "$" + 索引 + 密封 + "$1$"；42 云商城 索引 + 密封（一个 base64）；
    /// 其余（39 快手、36 小店）"#" + 索引 + "#" + 密封 + "#"。
    /// 索引 = PlatformCipher.Index("Central" + platformID, 明文)（16 位），
    /// 密封 = PlatformCipher.Seal("Central" + platformID, 店铺ID, 明文)。
    /// </summary>
    public class OrderDecrypt
    {
        public OrderDecrypt()
        {
        }

        /// <summary>
        /// 解密；打不开的字段返回空字符串
        /// </summary>
        public List<orderSensitiveInfo> DecryptValue(string ksCustomerID, int platformID, List<orderSensitiveInfo> infos, Guid guid)
        {
            return Answer(infos, v => Open(ksCustomerID, platformID, v));
        }

        /// <summary>
        /// 小店查重解密
        /// </summary>
        public List<orderSensitiveInfo> SensitiveValue(string ksCustomerID, int platformID, List<orderSensitiveInfo> infos)
        {
            return Answer(infos, v => Open(ksCustomerID, platformID, v));
        }

        /// <summary>
        /// 云商城敏感模式解密
        /// </summary>
        public List<orderSensitiveInfo> InitializeSensitiveValue(string ksCustomerID, int platformID, List<orderSensitiveInfo> infos)
        {
            return Answer(infos, v => Open(ksCustomerID, platformID, v));
        }

        /// <summary>
        /// 加密；空值原样返回
        /// </summary>
        public List<orderSensitiveInfo> EncryptValue(string ksCustomerID, int platformID, List<orderSensitiveInfo> infos)
        {
            return Answer(infos, v => Seal(ksCustomerID, platformID, v));
        }

        /// <summary>
        /// 明文的检索值，等于控制器从密文存下的 StringIndex（有赞、云商城存整段密文）
        /// </summary>
        public List<orderSensitiveInfo> SearchValue(string ksCustomerID, int platformID, List<orderSensitiveInfo> infos)
        {
            return Answer(infos, v => string.IsNullOrWhiteSpace(v) || platformID == 20 || platformID == 42 ? Seal(ksCustomerID, platformID, v) : PlatformCipher.Index("Central" + platformID, v));
        }

        /// <summary>
        /// 上报小店解密时间：收下的内容记入 PlatformOrderStore.Received
        /// </summary>
        public void XiaoDianOrdeReportList(string ksCustomerID, List<string> eOrderIDs, int reportType)
        {
            PlatformOrderStore.Receive("XiaoDianOrdeReportList", (ksCustomerID, new List<string>(eOrderIDs ?? new List<string>()), reportType));
        }

        /// <summary>
        /// 第三方 OMS 解密一笔订单：店铺的订单按平台单号（逗号分隔逐个）或 oaid 查找，找不到时各字段为空
        /// </summary>
        public OMSDecryptOrderResult GetDecryptOrderInfo(OMSDecryptOrderInfo request)
        {
            int platformID;
            int.TryParse(request.platformID, out platformID);
            PlatformOrder order = (request.EorderId ?? "").Split(',').Select(id => PlatformOrderStore.Find(platformID, id)).FirstOrDefault(o => o != null)
                ?? PlatformOrderStore.FindByOaid(platformID, request.oaid);
            if (order != null && order.KSCustomerID != request.ksCustomer_ID)
            {
                order = null;
            }
            return new OMSDecryptOrderResult
            {
                detailAddress = order?.ReceiverAddress ?? "",
                name = order?.ReceiverName ?? "",
                tel = order?.ReceiverPhone ?? "",
                mobile = (string.IsNullOrWhiteSpace(order?.VirtualMobile) ? order?.ReceiverMobile : order.VirtualMobile) ?? ""
            };
        }

        /// <summary>
        /// 店铺淘宝（平台 1）订单中手机、姓名、电话与查询的非空项都相同的订单号；查询全空时无结果
        /// </summary>
        public List<string> GetEncryptionOrderIdList(string ksCustomerID, string templateCode, orderSensitiveInfo query)
        {
            if (query == null || (string.IsNullOrWhiteSpace(query.ReceiverMobile) && string.IsNullOrWhiteSpace(query.ReceiverName) && string.IsNullOrWhiteSpace(query.ReceiverPhone)))
            {
                return new List<string>();
            }
            Func<string, string, bool> match = (q, v) => string.IsNullOrWhiteSpace(q) || q.Trim() == v;
            return PlatformOrderStore.OfShop(1, ksCustomerID)
                .Where(o => match(query.ReceiverMobile, o.ReceiverMobile) && match(query.ReceiverName, o.ReceiverName) && match(query.ReceiverPhone, o.ReceiverPhone))
                .Select(o => o.OrderNo)
                .ToList();
        }

        /// <summary>
        /// 按 OrderNo/EOrderID 逐项回答，四个收件字段经 field 换算
        /// </summary>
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

        private static string Seal(string ksCustomerID, int platformID, string plain)
        {
            if (string.IsNullOrWhiteSpace(plain))
            {
                return plain;
            }
            string platform = "Central" + platformID;
            if (platformID != 20 && platformID != 42)
            {
                return PlatformCipher.Wrap('#', platform, ksCustomerID, plain);
            }
            string body = PlatformCipher.Index(platform, plain) + PlatformCipher.Seal(platform, ksCustomerID, plain);
            return platformID == 20 ? "$" + body + "$1$" : body;
        }

        private static string Open(string ksCustomerID, int platformID, string cipher)
        {
            if (string.IsNullOrWhiteSpace(cipher))
            {
                return cipher;
            }
            string platform = "Central" + platformID;
            if (platformID != 20 && platformID != 42)
            {
                return PlatformCipher.Unwrap('#', platform, ksCustomerID, cipher) ?? "";
            }
            string body = cipher;
            if (platformID == 20)
            {
                string[] parts = cipher.Split('$');
                body = parts.Length == 4 && parts[0] == "" && parts[2] == "1" && parts[3] == "" ? parts[1] : null;
            }
            if (body == null || body.Length <= 16)
            {
                return "";
            }
            string plain = PlatformCipher.Open(platform, ksCustomerID, body.Substring(16));
            return plain != null && PlatformCipher.Index(platform, plain) == body.Substring(0, 16) ? plain : "";
        }
    }
}
