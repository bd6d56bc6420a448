/*
 * Masks receiver fields for display and prepares receiver rows for decryption. HideValue routes a
 * field name to HideMobile, HideName or HideAddress. Each of those trims its input and replaces
 * middle characters with '*'; HideName and HideAddress leave a trailing "[...]" part readable.
 * DecryptToRefuseOrderSelectByID passes one order table to six platform decryptors in a fixed
 * sequence, and each updates the same rows in place. VirtualNumberReform selects rows whose
 * ReceiverMobile holds an 11-digit number starting with 1 plus a four-digit extension, and moves
 * that extension into ReceiverName and ReceiverAddress.
 */
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.DataTableEx;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.NewDal.Safe;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;

namespace Torvoza.Kingshop.SafeController
{
    /// <summary>
    /// 脱敏控制层公共类
    /// </summary>
    public class CommonSafeController
    {
        #region 1.隐藏数据

        /// <summary>
        /// 隐藏数据
        /// </summary>
        /// <param name="moduleName"></param>
        /// <param name="value"></param>
        public static string HideValue(string moduleName, string value)
        {
            // A null or unlisted moduleName falls to default, and the value comes back untouched;
            // BuyerNo is masked with the same rule as ReceiverName.
            switch (moduleName)
            {
                case "ReceiverMobile":
                case "ReceiverPhone":
                    return HideMobile(value);

                case "BuyerNo":
                case "ReceiverName":
                    return HideName(value);

                case "ReceiverAddress":
                    return HideAddress(value);

                default:
                    return value;
            }
        }

        /// <summary>
        /// 隐藏联系电话
        /// </summary>
        /// <param name="mobile">联系电话(ReceiverMobile/ReceiverPhone)</param>
        public static string HideMobile(string mobile)
        {
            // trim
            mobile = mobile?.Trim();
            // 小于八位
            if (string.IsNullOrWhiteSpace(mobile) || mobile.Length < 8)
                return mobile;

            // The array is built from the trimmed string, so the indices masked below line up with
            // the trimmed value that is returned.
            char[] chr = mobile.ToCharArray();

            // 判断是否1开头11位与4位(#|-)的手机转座机情况
            var isShouJiZhuangZuoJi = Regex.Match(mobile, "(1[0-9]{10})(-|#)([0-9]{4})");
            // 如果满足上述规则
            if (isShouJiZhuangZuoJi.Success)
            {
                // 只隐藏11位号码的第4到第7位
                for (int i = isShouJiZhuangZuoJi.Index + 3; i < isShouJiZhuangZuoJi.Index + 7; i++)
                {
                    // For a number such as 13812345678-1234 this gives 138****5678-1234; a prefix
                    // before the 11-digit mobile stays as it is.
                    chr[i] = '*';
                }
            }
            else
            {
                // 隐藏前3位与后4位之间的字符
                for (int j = 3; j < mobile.Length - 4; j++)
                {
                    // 隐藏
                    chr[j] = '*';
                }
            }
            // Both branches only overwrite characters, so the result has the same length as the
            // trimmed input; with no match, '02112345678' becomes '021****5678', and an
            // 8-character value has only its fourth character masked.
            return new string(chr);
        }

        /// <summary>
        /// 隐藏姓名
        /// </summary>
        public static string HideName(string name)
        {
            // trim
            name = name?.Trim();
            // 是否小于2
            if (string.IsNullOrWhiteSpace(name) || name.Length < 2)
            {
                // Null comes back as null, and a blank or one-character name is returned trimmed
                // and unmasked.
                return name;
            }

            // 获取length
            int length = name.Length;
            // A '[' at index 0 is ignored, so masking then covers the whole string; otherwise only
            // the part before the last '[' counts, which keeps an appended extension such as
            // '[1234]' readable.
            if (name.LastIndexOf('[') > 0)
            {
                length = name.Substring(0, name.LastIndexOf('[')).Length;
            }
            char[] chrs = name.ToCharArray();
            // Index 0 always stays. A two-character name masks only its second character ('AB'
            // becomes 'A*'), and longer names also keep their last character ('ABC' becomes
            // 'A*C'). If the part before '[' is one character long, the loop does not run.
            for (int i = 1; length == 2 ? i < length : i < length - 1; i++)
            {
                chrs[i] = '*';
            }

            return new string(chrs);
        }

        /// <summary>
        /// 隐藏地址
        /// </summary>
        public static string HideAddress(string address)
        {
            // 地址null判断
            if (string.IsNullOrWhiteSpace(address))
                return address;
            // trim
            address = address.Trim();

            // 判断是否有[分机号]
            string suffix = "";
            int length = address.Length;
            // As in HideName, a '[' at index 0 does not count as a suffix, so length then covers
            // the whole address.
            if (address.LastIndexOf('[') > 0)
            {
                // The suffix takes everything from the last "[", so "[1234]" is appended whole.
                suffix = address.Substring(address.LastIndexOf('['));
                length = address.Substring(0, address.LastIndexOf('[')).Length;
            }

            // 连续的中文数字、数字、英文字母替换为**
            address = Regex.Replace(address.Substring(0, length), @"((?:[\u4e00\u4e8c\u4e09\u56db\u4e94\u516d\u4e03\u516b\u4e5d\u5341])|(\d)|[a-zA-Z])+", "**");
            // 首位和末尾位*
            char[] chr = address.ToCharArray();
            // The part before the suffix has at least one character, and each replaced run becomes
            // two characters, so the array is never empty. For example, '和平路5号' becomes '和平路**号'
            // after the replace and '*平路***' after both ends are overwritten.
            chr[0] = '*';
            chr[address.Length - 1] = '*';

            // 重新赋值
            return new string(chr) + suffix;
        }
        #endregion

        /// <summary>
        /// 得到待加密的空数据表
        /// </summary>
        public static DataTable GetEmptyDataTableForReceiverInfo()
        {
            // The columns are added without a type, so all five hold strings: the RetailOrderID
            // key plus the four receiver fields.
            DataTable dt = new DataTable();
            dt.Columns.Add("RetailOrderID");
            dt.Columns.Add("ReceiverMobile");
            dt.Columns.Add("ReceiverName");
            dt.Columns.Add("ReceiverPhone");
            dt.Columns.Add("ReceiverAddress");
            return dt;
        }

        /// <summary>
        /// 拒绝的订单查询
        /// </summary>
        public static void DecryptToRefuseOrderSelectByID(DataTable retailOrderData)
        {
            #region 1.1688、淘系支持明文的平台解密

            // 1.1688先解密
            Torvoza.Kingshop.SafeController.SafeController.DecryptDataTableReceiverInfo(retailOrderData, false);
            // 2.淘系百川
            Dictionary<string, string> taobaoDic = new Dictionary<string, string>();
            // These option values, and the actionType entry further down, are passed unchanged to
            // the platform decryptors.
            taobaoDic.Add("notProcessAddress", "0");
            taobaoDic.Add("isOaidDecrypt", "0");
            taobaoDic.Add("Scene", "1005");
            // All six decryptors receive the same table in sequence, so each one sees the values
            // left by the calls before it.
            Torvoza.Kingshop.SafeController.TaoBaoSafeController.FinalDecryptDataTableReceiverInfo(retailOrderData, taobaoDic);
            // 3.小店
            Torvoza.Kingshop.SafeController.XiaoDianSafeController.DecryptDataTableReceiverInfo(retailOrderData, false, true);
            // 4.云猫
            Torvoza.Kingshop.SafeController.YunMallSafeController.DecryptDataTableReceiverInfo(retailOrderData, false, true, null);
            // 5.小红书-即时购
            Dictionary<string, object> dicXhs = new Dictionary<string, object> { { "actionType", "1" } };
            Torvoza.Kingshop.SafeController.XiaoHongShuSafeController.DecryptDataTableReceiverInfo(retailOrderData, false, true, dicXhs);
            // 6.微视小店即时购
            Torvoza.Kingshop.SafeController.WeixinVideoShop.DecryptDataTableReceiverInfo(retailOrderData, false, true, null);

            #endregion
        }

        /// <summary>
        /// 虚拟号(手机转分机号)修正
        /// </summary>
        /// <param name="table"></param>
        /// <param name="eOrderType">订单来源</param>
        public static void VirtualNumberReform(DataTable table, string eOrderType)
        {
            // The pattern is unanchored, so text before or after the number does not stop a match.
            string regexStr = "(1[0-9]{10})([-|#|转])([0-9]{4})";

            // 1 修改联系人信息，筛选出带虚拟号的
            var tableData = table.AsEnumerable().Where(s => Regex.IsMatch(CustomConvert.ToString(s["ReceiverMobile"]), regexStr));
            // Only matching rows are visited, so a masked number such as '138****5678-1234' is
            // left alone. eOrderType must be non-null once any row matches, because it is trimmed
            // for each row.
            foreach (var item in tableData)
            {
                // 指定订单来源与平台的组合跳过
                if ((eOrderType.Trim().Equals("1", StringComparison.OrdinalIgnoreCase) && new List<int>() { 1, 14 }.Contains(item["PlatformID"].ToInt32())) ||
                    (eOrderType.Trim().Equals("9", StringComparison.OrdinalIgnoreCase) && item["PlatformID"].ToInt32() == 36) ||
                    (eOrderType.Trim().Equals("14", StringComparison.OrdinalIgnoreCase) && item["PlatformID"].ToInt32() == 30) ||
                    (eOrderType.Trim().Equals("10", StringComparison.OrdinalIgnoreCase) && item["PlatformID"].ToInt32() == 39) ||
                    (eOrderType.Trim().Equals("7", StringComparison.OrdinalIgnoreCase) && item["PlatformID"].ToInt32() == 29) ||
                    (eOrderType.Trim().Equals("11", StringComparison.OrdinalIgnoreCase) && item["PlatformID"].ToInt32() == 35) ||
                    (eOrderType.Trim().Equals("12", StringComparison.OrdinalIgnoreCase) && item["PlatformID"].ToInt32() == 44) ||
                    (eOrderType.Trim().Equals("13", StringComparison.OrdinalIgnoreCase) && item["PlatformID"].ToInt32() == 23) ||
                    (eOrderType.Trim().Equals("16", StringComparison.OrdinalIgnoreCase) && item["PlatformID"].ToInt32() == 20))
                    continue;

                string storeMobile = CustomConvert.ToString(item["ReceiverMobile"]);
                // The part after the last separator must be exactly four characters:
                // '13812345678-1234-5' yields '5', and that row is skipped.
                string suffix = storeMobile.Split('-', '#', '转').LastOrDefault();
                if (suffix.Length == 4)
                {
                    // 2、4来源的订单, 手机号与座机号移除分机号
                    if (new string[] { "2", "4" }.Contains(eOrderType.Trim()))
                    {
                        // Only the first segment is kept; the full original value stays in
                        // storeMobile for the address note below.
                        item["ReceiverMobile"] = storeMobile.Split('-', '#', '转').FirstOrDefault();
                        item["ReceiverPhone"] = CustomConvert.ToString(item["ReceiverPhone"]).Split('-', '#', '转').FirstOrDefault();
                    }

                    // 联系人姓名追加分机号
                    if (!CustomConvert.ToString(item["ReceiverName"]).EndsWith("[" + suffix + "]"))
                    {
                        // This step is skipped when the name already ends with the same bracket,
                        // so running the method again does not add it twice.
                        item["ReceiverName"] = CustomConvert.ToString(item["ReceiverName"]) + "[" + suffix + "]";
                    }

                    // 联系人地址末尾已带分机号时, 去除最后6位
                    if (CustomConvert.ToString(item["ReceiverAddress"]).EndsWith("[" + suffix + "]"))
                    {
                        // Six is the length of '[' plus four digits plus ']', so exactly the
                        // trailing extension is removed.
                        item["ReceiverAddress"] = CustomConvert.ToString(item["ReceiverAddress"]).Remove(CustomConvert.ToString(item["ReceiverAddress"]).Length - 6, 6);
                    }

                    // For mobile '13812345678#1234' and name 'A', the row ends up with name
                    // 'A[1234]' and an address ending in '[配送请拨打电话13812345678转1234]'. For
                    // eOrderType '2' or '4', the mobile also becomes '13812345678'.
                    item["ReceiverAddress"] = CustomConvert.ToString(item["ReceiverAddress"]) + "[配送请拨打电话" + storeMobile.Replace("-", "转").Replace("#", "转") + "]";
                }
            }
        }
    }
}
