/*
 * Masks, decrypts and encrypts the receiver and buyer fields of retail orders held in DataTables,
 * using the Taobao security SDK and its APIs. Decryption first narrows the caller's table to rows
 * with PlatformID "1". It then loads each order's encrypted columns and shop session data through
 * KS2_TaoBaoSafe and groups the rows by customer and OMS flag. Each group's queries go to the
 * platform in batches of 20, through OAID-based calls or plain decryption, and the decrypted
 * values are copied back into the caller's rows by RetailOrderID. Encryption works on a copy of
 * the table and moves plaintext into the Encrypt and StringIndex columns. Decrypted virtual
 * numbers are saved to a secret-info table, and every queued order is recorded in the shared API
 * log list held in SingleInstanceVariable.
 */
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Dal.Safe;
using Torvoza.Kingshop.NewDal;
using Torvoza.Kingshop.NewDal.Safe;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Top.Api.Security;
using Torvoza.Kingshop.Entity.Central;
using Torvoza.Kingshop.Api.TaoBaoSafe;
using Microsoft.Practices.EnterpriseLibrary.Data;


namespace Torvoza.Kingshop.SafeController
{
    /// <summary>
    /// All members are static, so the class holds no state of its own; the only shared state it
    /// touches is the API log list in SingleInstanceVariable, which the decrypt path appends to,
    /// writes and sometimes clears.
    /// </summary>
    public class TaoBaoSafeController
    {

        #region 隐私增强

        /// <summary>
        /// 动态隐藏敏感信息
        /// 字段为ReceiverMobile或者ReceiverPhone，则脱敏电话号码
        /// 字段为BuyerNo或者ReceiverName，则脱敏名称
        /// 字段为BuyerEmail或者ReceiverAddress，则脱敏地址
        /// </summary>
        /// <param name="moduleName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string HideValue(string moduleName, string value)
        {
            // Names are matched exactly and case-sensitively. Any other name falls to default and
            // is returned unchanged, and that includes BuyerAlipayNo, which the decrypt path does
            // fill.
            switch (moduleName)
            {
                case "ReceiverMobile":
                case "ReceiverPhone":
                    return HideMobile(value);
                case "BuyerNo":
                case "ReceiverName":
                    return HideName(value);
                case "BuyerEmail":
                case "ReceiverAddress":
                    return HideAddress(value);
                default:
                    return value;
            }
        }

        /// <summary>
        /// 手机号码打星， 保留末4位
        /// </summary>
        /// <param name="mobile"></param>
        /// <returns></returns>
        public static string HideMobile(string mobile)
        {
            // Trimming happens before the length check, so leading and trailing spaces neither
            // count toward the 8-character minimum nor survive in the result.
            mobile = mobile.Trim();
            // Below 8 characters the index mobile.Length - 5 - i would go negative by i = 3 (7 - 5
            // - 3 = -1), so such values come back trimmed but unmasked.
            if (String.IsNullOrWhiteSpace(mobile) || mobile.Length < 8)
            {
                return mobile;
            }
            else
            {
                char[] chars = mobile.ToCharArray();
                // Stars the four characters just before the last four. For "13912345678" (11
                // characters), i = 0..3 writes indices 6, 5, 4 and 3, giving "139****5678". An
                // 8-character value becomes "****" followed by its last four.
                for (int i = 0; i < 4; ++i)
                {
                    chars[mobile.Length - 5 - i] = '*';
                }
                return new String(chars);
            }
        }

        /// <summary>
        /// 用户名打星， 首字符替换为*
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string HideName(string name)
        {
            name = name.Trim();
            // Names under 2 characters are returned trimmed and unmasked. Otherwise only the first
            // character changes, so "Alice" becomes "*lice" and the length is kept.
            if (String.IsNullOrWhiteSpace(name) || name.Length < 2)
            {
                return name;
            }
            else
            {
                char[] chars = name.ToCharArray();
                chars[0] = '*';
                return new String(chars);
            }
        }

        /// <summary>
        /// 地址打星
        /// 保留地址的前N/3个字符；如果前N/3个字符大于8，则返回8；
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public static string HideAddress(string address)
        {
            address = address.Trim();
            int len = address.Length;
            // Addresses under 4 characters are returned unmasked. From 4 characters up, len / 3 is
            // at least 1, so at least the first character is always kept.
            if (address.Length < 4)
            {
                return address;
            }
            else
            {
                // N is the number of leading characters kept: a third of the length, rounded down
                // and capped at 8. A 9-character address keeps 3 and stars 6. A 30-character one
                // gives N = 10, which is capped to 8, so 22 characters are starred.
                int N = len / 3;
                if (N > 8)
                {
                    N = 8;
                }
                char[] chars = address.ToCharArray();
                for (int i = N; i < len; ++i)
                {
                    chars[i] = '*';
                }
                return new String(chars);
            }
        }

        /// <summary>
        /// Builds a table with the RetailOrderID key and the seven receiver and buyer columns that
        /// the decrypt copy-back reads. Each column is added by name only, so it gets the default
        /// string type, and the table has no rows.
        /// </summary>
        public static System.Data.DataTable GetEmptyDataTableForReceiverInfo()
        {
            System.Data.DataTable dt = new System.Data.DataTable();
            dt.Columns.Add("RetailOrderID");
            dt.Columns.Add("ReceiverMobile");
            dt.Columns.Add("ReceiverName");
            dt.Columns.Add("ReceiverPhone");
            dt.Columns.Add("ReceiverAddress");
            dt.Columns.Add("BuyerNo");
            dt.Columns.Add("BuyerAlipayNo");
            dt.Columns.Add("BuyerEmail");
            return dt;
        }

        #endregion

        public static void DecryptDataTableReceiverInfo(System.Data.DataTable retailOrderData)
        {
            // Delegates with notProcessAddress false, so ReceiverAddress is overwritten along with
            // the other columns when the table has it.
            DecryptDataTableReceiverInfo(retailOrderData, false);
        }
        //获取解密的淘宝交易信息
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, Dictionary<string, string> para, Database db = null, DbConnection conn = null, DbTransaction trans = null)
        {
            // A missing fieldName becomes "", which the core overload treats as "decrypt every
            // field". A missing isOaidDecrypt becomes false, unlike several positional overloads
            // below that pass true.
            string strFieldName = para.GetDicValueCaseInsensitive("fieldName", "");
            bool isOaidDecrypt = CustomConvert.ToBool(para.GetDicValueCaseInsensitive("isOaidDecrypt", "0"), false);
            return DecryptReceiverInfo(retailOrderData, db, conn, trans, strFieldName, isOaidDecrypt, para);
        }
        public static void DecryptDataTableReceiverInfo(System.Data.DataTable retailOrderData, Dictionary<string, string> para, Database db = null, DbConnection conn = null, DbTransaction trans = null)
        {
            string fieldName = para.GetDicValueCaseInsensitive<string>("fieldName", null);
            // takeNum and the flags are read from para, and para itself is passed on so the core
            // method can also read isExchangeOaidDecrypt, Scene and SecretNoDays from it.
            int? takeNum = CustomConvert.ToInt32OrNull(para.GetDicValueCaseInsensitive("takeNum", ""), null);
            bool isOaidDecrypt = CustomConvert.ToBool(para.GetDicValueCaseInsensitive("isOaidDecrypt", "0"), false);
            bool notProcessAddress = CustomConvert.ToBool(para.GetDicValueCaseInsensitive("notProcessAddress", "0"), false);
            DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, db, conn, trans, fieldName, takeNum, isOaidDecrypt, para);
        }
        //最终解密
        public static DataTable FinalDecryptReceiverInfo(DataTable retailOrderData, Dictionary<string, string> para)
        {
            // Passes no database, connection or transaction, so the order data is loaded through
            // the connection-less GetOrderEncryptInfo overload.
            return DecryptReceiverInfo(retailOrderData, para, null, null, null);
        }
        public static void FinalDecryptDataTableReceiverInfo(System.Data.DataTable retailOrderData, Dictionary<string, string> para)
        {
            // Same as above, but the decrypted values are written back into retailOrderData
            // instead of being returned as a separate table.
            DecryptDataTableReceiverInfo(retailOrderData, para, null, null, null);
        }

        public static void DecryptDataTableReceiverInfo(System.Data.DataTable retailOrderData, bool notProcessAddress, bool? isOaidDecrypt)
        {
            // isOaidDecrypt is passed through as given; null is later read as true by the "??
            // true" in the core DecryptReceiverInfo.
            DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, null, null, null, "", null, isOaidDecrypt);
        }
        public static void DecryptDataTableReceiverInfo(System.Data.DataTable retailOrderData, string fieldName, bool notProcessAddress, int? takeNum)
        {
            // Both field-specific overloads pass isOaidDecrypt as true. They differ only in
            // whether notProcessAddress can be set.
            DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, null, null, null, fieldName, takeNum, true);
        }
        public static void DecryptDataTableReceiverInfo(System.Data.DataTable retailOrderData, string fieldName, int? takeNum)
        {
            DecryptDataTableReceiverInfo(retailOrderData, false, null, null, null, fieldName, takeNum, true);
        }
        /// <summary>
        /// These wrappers chain down to the overload that takes a transaction, which fills in
        /// fieldName "", takeNum null and isOaidDecrypt true.
        /// </summary>
        public static void DecryptDataTableReceiverInfo(System.Data.DataTable retailOrderData, Database db, DbConnection conn)
        {
            DecryptDataTableReceiverInfo(retailOrderData, false, db, conn);
        }
        public static void DecryptDataTableReceiverInfo(System.Data.DataTable retailOrderData, bool notProcessAddress)
        {
            DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, null, null);
        }
        public static void DecryptDataTableReceiverInfo(System.Data.DataTable retailOrderData, bool notProcessAddress, Database db, DbConnection conn)
        {
            DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, db, conn, null);
        }

        //淘宝数据解密RetailOrderInfoTable和responderOrderTable
        public static void DecryptDataTableReceiverInfo(System.Data.DataTable retailOrderData, bool notProcessAddress, Database db, DbConnection conn, DbTransaction trans, string fieldName, int? takeNum, bool? isOaidDecrypt, Dictionary<string, string> para = null)
        {
            // When the table has a PlatformID column, only rows whose trimmed PlatformID is "1"
            // are decrypted, and the method returns at once if there are none. Without the column,
            // every row is a candidate.
            var hasPlatformID = retailOrderData.Columns.Contains("PlatformID");
            // orderData stays a deferred LINQ query. Count, CopyToDataTable and the per-row lookup
            // further down each re-run the filters against the rows' current cell values.
            IEnumerable<DataRow> orderData = retailOrderData.AsEnumerable();
            if (hasPlatformID)
            {
                //判断是否有淘宝订单
                if (orderData.FirstOrDefault(s => s["PlatformID"]?.ToString().Trim() == "1") == null)
                    return;
                orderData = orderData.Where(s => s["PlatformID"]?.ToString().Trim() == "1");
            }
            var hasFieldName = !string.IsNullOrEmpty(fieldName) && retailOrderData.Columns.Contains(fieldName);
            if (hasFieldName)
            {
                // With a field name that is a real column, only rows whose value in that column is
                // still empty are sent, so rows that already hold a value are left alone.
                orderData = orderData.Where(s => string.IsNullOrEmpty(s[fieldName]?.ToString().Trim()));
            }
            // takeNum caps how many filtered rows are sent. Null, zero or a negative value means
            // no cap.
            if (takeNum.HasValue && takeNum.Value > 0)
            {
                orderData = orderData.Take(takeNum.Value);
            }
            // Returning here also keeps CopyToDataTable from being called on an empty sequence,
            // which throws InvalidOperationException.
            if (orderData.Count() == 0)
                return;
            // CopyToDataTable gives the decrypt step a detached copy of the selected rows, so the
            // caller's rows change only through the copy-back loop below.
            var dtDecrypt = DecryptReceiverInfo(orderData.CopyToDataTable(), db, conn, trans, fieldName, isOaidDecrypt, para);
            if (dtDecrypt != null && dtDecrypt.Rows.Count > 0)
            {
                bool hasReceiverName = retailOrderData.Columns.Contains("ReceiverName");
                bool hasReceiverMobile = retailOrderData.Columns.Contains("ReceiverMobile");
                bool hasReceiverPhone = retailOrderData.Columns.Contains("ReceiverPhone");
                // Column presence is checked once for the whole loop. notProcessAddress switches
                // off only the address copy, so ReceiverAddress keeps its current value while the
                // other fields are replaced.
                bool hasReceiverAddress = retailOrderData.Columns.Contains("ReceiverAddress") && !notProcessAddress;
                bool hasBuyerNo = retailOrderData.Columns.Contains("BuyerNo");
                bool hasBuyerAlipayNo = retailOrderData.Columns.Contains("BuyerAlipayNo");
                bool hasBuyerEmail = retailOrderData.Columns.Contains("BuyerEmail");
                foreach (System.Data.DataRow row in dtDecrypt.Rows)
                {
                    string strRetailOrderId = ConvertService.ConvertToString(row["RetailOrderID"]);
                    // Decrypted rows are matched to the caller's rows by RetailOrderID, compared
                    // as strings. Every matching row in the filtered set is updated, so duplicate
                    // ids all receive the same values.
                    var lst = orderData.Where(s => s["RetailOrderID"].ToString() == strRetailOrderId);
                    foreach (var item in lst)
                    {
                        // Without a field name, every one of the seven columns that exists is
                        // overwritten with whatever the decrypted row holds, empty or DBNull
                        // included. With a field name, only that one column is copied.
                        if (!hasFieldName)
                        {
                            if (hasReceiverName)
                            {
                                item["ReceiverName"] = row["ReceiverName"];
                            }
                            if (hasReceiverMobile)
                            {
                                item["ReceiverMobile"] = row["ReceiverMobile"];
                            }
                            if (hasReceiverPhone)
                            {
                                item["ReceiverPhone"] = row["ReceiverPhone"];
                            }
                            if (hasReceiverAddress)
                            {
                                item["ReceiverAddress"] = row["ReceiverAddress"];
                            }
                            if (hasBuyerNo)
                            {
                                item["BuyerNo"] = row["BuyerNo"];
                            }
                            if (hasBuyerAlipayNo)
                            {
                                item["BuyerAlipayNo"] = row["BuyerAlipayNo"];
                            }
                            if (hasBuyerEmail)
                            {
                                item["BuyerEmail"] = row["BuyerEmail"];
                            }
                        }
                        else
                        {
                            item[fieldName] = row[fieldName];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decrypts all fields with no row limit and the OAID path on, through the caller's
        /// database objects when they are supplied.
        /// </summary>
        public static void DecryptDataTableReceiverInfo(System.Data.DataTable retailOrderData, bool notProcessAddress, Database db, DbConnection conn, DbTransaction trans)
        {
            DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, db, conn, trans, "", null, true, null);
        }

        /// <summary>
        /// Returns the loaded table with its values decrypted rather than changing the input. With
        /// db, conn and trans all null, the connection-less load is used.
        /// </summary>
        public static System.Data.DataTable DecryptReceiverInfo(System.Data.DataTable retailOrderData)
        {
            return DecryptReceiverInfo(retailOrderData, null, null, null);
        }

        public static System.Data.DataTable DecryptReceiverInfo(System.Data.DataTable retailOrderData, bool? isOaidDecrypt)
        {
            return DecryptReceiverInfo(retailOrderData, null, null, null, "", isOaidDecrypt);
        }
        public static System.Data.DataTable DecryptReceiverInfo(System.Data.DataTable retailOrderData, Database db, DbConnection conn, DbTransaction trans)
        {
            // Same as the overloads above with isOaidDecrypt true and no para, so exchange
            // handling is off and Scene and SecretNoDays take their defaults.
            return DecryptReceiverInfo(retailOrderData, db, conn, trans, "", true, null);
        }
        /// <summary>
        /// Core decryption. Loads encrypted columns and shop session data into dt, rewrites dt's
        /// receiver and buyer columns in place with decrypted values, and returns dt. Rows are
        /// grouped per customer and OMS flag. Within a platform group, queries go out in batches of
        /// 20, and the remainder is flushed after the row loop.
        /// </summary>
        public static System.Data.DataTable DecryptReceiverInfo(System.Data.DataTable retailOrderData, Database db, DbConnection conn, DbTransaction trans, string fieldName, bool? isOaidDecrypt, Dictionary<string, string> para = null)
        {
            Torvoza.Kingshop.NewDal.KS2_TaoBaoSafe taoBaoSafe = new Torvoza.Kingshop.NewDal.KS2_TaoBaoSafe();
            bool hasFieldName = !string.IsNullOrEmpty(fieldName) && retailOrderData.Columns.Contains(fieldName);
            var arrfieldName = new List<string> { "receivername", "receivermobile", "receiverphone", "receiveraddress" };
            // notGetOAID, which turns the OAID path on, is true when no valid field name is given
            // or the field is one of the four receiver fields; it then takes isOaidDecrypt, with
            // null meaning true. A buyer field name forces it to false. Because || binds tighter
            // than ?:, short-circuiting keeps ToLower from running on a null field name.
            bool notGetOAID = !hasFieldName || arrfieldName.Contains(fieldName.ToLower()) ? isOaidDecrypt ?? true : false;
            // Read with "0" as the fallback, so a missing key means exchange handling is off.
            bool isExchangeOaidDecrypt = CustomConvert.ToBool(para.GetDicValueCaseInsensitive("isExchangeOaidDecrypt", "0"), false);//是否换货补寄
            DataTable dt = new DataTable();//解密后的数据
            // The caller's connection and transaction are used only when db and conn are both set,
            // and trans may still be null. The empty table created above is replaced either way.
            dt = null == db || null == conn ? taoBaoSafe.GetOrderEncryptInfo(retailOrderData) : taoBaoSafe.GetOrderEncryptInfo(retailOrderData, db, conn, trans);
            // Set once any group has to create its own API log entry. It is never reset between
            // groups, so from then on the shared log list is cleared after each remaining platform
            // group writes its log.
            bool isnotAddApi = false;
            if (dt != null && dt.Rows.Count > 0)
            {
                Torvoza.Kingshop.Api.TaoBaoSafe.OrderDecrypt convert = new Torvoza.Kingshop.Api.TaoBaoSafe.OrderDecrypt();
                var enumerableRows = dt.AsEnumerable();
                // Grouping by trimmed customer id and OMS flag gives each group a single
                // decryption route. The session key, seller number, overdue time and PlatformID
                // are all read from the group's first row.
                var groupData = enumerableRows.GroupBy(a => new { KSCustomer_ID = ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim(), IsOMSEncryption = ConvertService.ConvertToBool(a["IsOMSEncryption"]) });
                foreach (var group in groupData)
                {
                    // Rows without a customer id are never decrypted and keep their loaded values
                    // in dt.
                    if (string.IsNullOrWhiteSpace(group.Key.KSCustomer_ID))
                        continue;
                    //第三方OMS解密
                    if (group.Key.IsOMSEncryption)
                    {
                        // OMS groups are decrypted only when the OAID path is on; otherwise they
                        // are skipped and keep their loaded values.
                        if (!notGetOAID)
                            continue;
                        var strTemplateCode = "taobao";
                        // Reads the customer's first stored KS2_AccessThridPartType option. Its
                        // value selects the template code sent to the OMS service, and a value not
                        // listed below keeps the default "taobao".
                        var plateformId = ConvertService.ConvertToString(Common.Dal.Commons.GetScalar("SELECT TOP 1 CA.[Data] FROM KS2_Options CA WHERE CA.KSCustomer_ID='" + group.Key.KSCustomer_ID.Replace("'", "''") + "' AND CA.[Key]='KS2_AccessThridPartType'")).Trim(); //配置模板问题  目前只查配置的第一个平台模板
                        switch (plateformId)
                        {
                            case "1":
                                strTemplateCode = "E3";
                                break;
                            case "2":
                                strTemplateCode = "jushuitan";
                                break;
                            case "3":
                                strTemplateCode = "wangdiantong";
                                break;
                            case "4":
                                strTemplateCode = "youzan";
                                break;
                            case "5":
                                strTemplateCode = "weifuyou";
                                break;
                            case "6":
                                strTemplateCode = "juyi";
                                break;
                        }

                        // Each order is sent separately, with no batching. Only the four receiver
                        // fields are handled, and a field overwrites the row only when the
                        // response fills it, so buyer fields keep their loaded values.
                        foreach (var orderInfo in group)
                        {
                            var oaid = orderInfo["oaid"].ToString();
                            OMSDecryptOrderInfo omsDecryptOrder = new OMSDecryptOrderInfo()
                            {
                                oaid = oaid,
                                EorderId = orderInfo["EOrderId"].ToString(),
                                ksCustomer_ID = group.Key.KSCustomer_ID,
                                platformCode=strTemplateCode,
                                platformID = orderInfo["platformID"].ToString()
                            };
                            // A new client is created for every order in the group, and each call
                            // carries that order's OAID, EOrderId and platformID.
                            var omsDecrypt = new Torvoza.Kingshop.Api.CentralSafe.OrderDecrypt();
                            var getDecryptRsp = omsDecrypt.GetDecryptOrderInfo(omsDecryptOrder);
                            if (!string.IsNullOrWhiteSpace(getDecryptRsp.detailAddress))
                            {
                                orderInfo["ReceiverAddress"] = getDecryptRsp.detailAddress;
                            }
                            if (!string.IsNullOrWhiteSpace(getDecryptRsp.name))
                            {
                                orderInfo["ReceiverName"] = getDecryptRsp.name;
                            }
                            if (!string.IsNullOrWhiteSpace(getDecryptRsp.tel))
                            {
                                orderInfo["ReceiverPhone"] = getDecryptRsp.tel;
                            }
                            if (!string.IsNullOrWhiteSpace(getDecryptRsp.mobile))
                            {
                                orderInfo["ReceiverMobile"] = getDecryptRsp.mobile;
                            }
                        }
                        // Jumps to the next group, so OMS groups add no API log entries, save no
                        // secret numbers and skip the API log write at the end of the group loop.
                        continue;
                    }
                    // The session key and seller number from the first row serve every query in
                    // the group.
                    var strSessionKey = ConvertService.ConvertToString(group.First()["SessionKey"]);
                    var strSellerNo = ConvertService.ConvertToString(group.First()["SellerNo"]);
                    // A blank key, or one that is exactly "1" after trimming, skips the whole
                    // group.
                    if (string.IsNullOrWhiteSpace(strSessionKey) || strSessionKey.Trim() == "1")
                        continue;
                    var dtSessionKeyOverdue = ConvertService.ConvertToDateTime(group.First()["SessionKeyOverdue"]);
                    // A missing overdue time or one at a DateTime limit rejects the key. Otherwise
                    // the key is still used until 80 days after its recorded overdue time; a key
                    // marked overdue at noon on some day is refused from noon 80 days later.
                    // Encryption, by contrast, stops a day before the overdue time.
                    if (dtSessionKeyOverdue == null
                                || dtSessionKeyOverdue == DateTime.MinValue
                                || dtSessionKeyOverdue == DateTime.MaxValue
                                || dtSessionKeyOverdue.AddDays(80) <= DateTime.Now)
                        continue;
                    // Only groups whose first row has PlatformID 1 go on to the batched calls.
                    var platformID = ConvertService.ConvertToInt(group.First()["PlatformID"]);
                    if (platformID != 1)
                        continue;
                    var lsQueryInfo = new List<string>();
                    var arrQueryInfo = new List<orderSensitiveInfo>();
                    foreach (var orderInfo in group)
                    {
                        var oaid = orderInfo["oaid"]?.ToString();
                        var eOrderId = orderInfo["EOrderID"].ToString();
                        bool hasReceiverChanged = false;
                        bool notGetOAIDfield = false;
                        // Flags are read with false or 0 as the fallback, so without them the
                        // order is handled as an ordinary order that is neither split nor merged
                        // (OrderType 0).
                        var isManualUpdateReceiverInfo = CustomConvert.ToBool(orderInfo["IsManualUpdateReceiverInfo"], false);
                        var isSplit = CustomConvert.ToBool(orderInfo["IsSplit"], false);
                        var isMerge = CustomConvert.ToBool(orderInfo["IsMerge"], false);
                        var orderType = CustomConvert.ToInt32(orderInfo["OrderType"], 0);//订单类型 0-正常订单 1-换货订单
                        var orderStatusID = CustomConvert.ToInt32(orderInfo["OrderStatusID"], 0);
                        var strRetailOrderID = orderInfo["RetailOrderID"].ToString();
                        var isManual= ConvertService.ConvertToBool(orderInfo["IsManual"]);
                        var queryInfo = new orderSensitiveInfo();
                        // Resolves which platform order number the API calls should use. The last
                        // argument is true when the row has an OAID and its receiver was not
                        // edited by hand. In that case GetRealEOrderID skips its old-number
                        // branches for exchange and split orders; the merged-order branch doesn't
                        // check this flag.
                        var orderNo = GetRealEOrderID(db, conn, trans, eOrderId, orderInfo["OldEOrderID"]?.ToString(), isSplit, isMerge, orderType, strRetailOrderID, !string.IsNullOrWhiteSpace(oaid) && !isManualUpdateReceiverInfo);
                        queryInfo.EOrderId = orderNo;
                        // OrderNo carries the RetailOrderID, and SetReceiverInfo later uses it to
                        // match API results back to rows.
                        queryInfo.OrderNo = strRetailOrderID;
                        /*
                         * 淘宝订单的物理订单编号就是EOrderID
                         * 线上物理订单没有“O"和"H"开头的情况，属于三级平台订单
                         * 物理订单编号是"O"或者"H"开头的时候， 应该获取OldEOrderId最大值作为查询或加密接口的订单编号
                         */
                        if (isExchangeOaidDecrypt && !notGetOAID && !string.IsNullOrWhiteSpace(oaid) && !isManualUpdateReceiverInfo && Commons.Common.IsMatch(orderNo, "^[0-9]+$") && !isManual) //补寄订单并且OAID不为空
                        {
                            // In exchange handling with the OAID path off, some rows are dropped
                            // from the batch: those with an OAID, no manual receiver edit, a
                            // digits-only resolved number and no IsManual flag. A row is dropped
                            // when its resolved number is just the largest id of its own EOrderID
                            // list, so EOrderID "101,205" resolving to "205" is dropped, while a
                            // row that resolved to a different number is queried.
                            if (queryInfo.EOrderId == eOrderId.Split(',').OrderByDescending(s => ConvertService.ConvertToInt64(s)).First())
                            {
                                continue;
                            }
                        }
                        // Without a field name, each encrypted column is queried only when
                        // SecurityClient recognises it as ciphertext. Mobile is checked with the
                        // "phone" type and the rest with "simple". Any queried buyer field sets
                        // notGetOAIDfield, which is later stored on the query as
                        // IsNotOaidDecryptField.
                        if (!hasFieldName)
                        {
                            // Reading these cells by name means the loaded table must contain all
                            // seven Encrypt columns; the DataRow indexer throws on a missing
                            // column.
                            var receiverNameEncrypt = orderInfo["ReceiverNameEncrypt"].ToString();
                            var receiverMobileEncrypt = orderInfo["ReceiverMobileEncrypt"].ToString();
                            var receiverPhoneEncrypt = orderInfo["ReceiverPhoneEncrypt"].ToString();
                            var receiverAddressEncrypt = orderInfo["ReceiverAddressEncrypt"].ToString();
                            var buyerNoEncrypt = orderInfo["BuyerNoEncrypt"].ToString();
                            var buyerAlipayNoEncrypt = orderInfo["BuyerAlipayNoEncrypt"].ToString();
                            var buyerEmailEncrypt = orderInfo["BuyerEmailEncrypt"].ToString();

                            if (!string.IsNullOrWhiteSpace(receiverNameEncrypt) && isEncryptData(receiverNameEncrypt, "simple"))
                            {
                                hasReceiverChanged = true;
                                queryInfo.ReceiverName = receiverNameEncrypt;
                            }
                            if (!string.IsNullOrWhiteSpace(receiverMobileEncrypt) && isEncryptData(receiverMobileEncrypt, "phone"))
                            {
                                hasReceiverChanged = true;
                                queryInfo.ReceiverMobile = receiverMobileEncrypt;
                            }
                            if (!string.IsNullOrWhiteSpace(receiverPhoneEncrypt) && isEncryptData(receiverPhoneEncrypt, "simple"))
                            {
                                hasReceiverChanged = true;
                                queryInfo.ReceiverPhone = receiverPhoneEncrypt;
                            }
                            if (!string.IsNullOrWhiteSpace(receiverAddressEncrypt) && isEncryptData(receiverAddressEncrypt, "simple"))
                            {
                                hasReceiverChanged = true;
                                queryInfo.ReceiverAddress = receiverAddressEncrypt;
                            }
                            if (!string.IsNullOrWhiteSpace(buyerNoEncrypt) && isEncryptData(buyerNoEncrypt, "simple"))
                            {
                                notGetOAIDfield = true;
                                hasReceiverChanged = true;
                                // The BuyerNoEncrypt value travels as BuyerNick, and
                                // SetReceiverInfo maps BuyerNick back to the BuyerNo column.
                                queryInfo.BuyerNick = buyerNoEncrypt;
                            }
                            if (!string.IsNullOrWhiteSpace(buyerAlipayNoEncrypt) && isEncryptData(buyerAlipayNoEncrypt, "simple"))
                            {
                                notGetOAIDfield = true;
                                hasReceiverChanged = true;
                                queryInfo.BuyerAlipayNo = buyerAlipayNoEncrypt;
                            }
                            if (!string.IsNullOrWhiteSpace(buyerEmailEncrypt) && isEncryptData(buyerEmailEncrypt, "simple"))
                            {
                                notGetOAIDfield = true;
                                hasReceiverChanged = true;
                                queryInfo.BuyerEmail = buyerEmailEncrypt;
                            }
                        }
                        else
                        {
                            // With a field name, the column fieldName + "Encrypt" must exist, e.g.
                            // "ReceiverMobileEncrypt" for "ReceiverMobile". The lower-cased name
                            // then selects the query property, and "buyerno" and "buyernick" both
                            // map to BuyerNick.
                            var receiverInfoEncrypt = orderInfo[fieldName + "Encrypt"].ToString();
                            if (!string.IsNullOrWhiteSpace(receiverInfoEncrypt) && isEncryptData(receiverInfoEncrypt, fieldName.ToLower() == "receivermobile" ? "phone" : "simple"))
                            {
                                hasReceiverChanged = true;
                                switch (fieldName.ToLower())
                                {
                                    case "buyeremail":
                                        notGetOAIDfield = true;
                                        queryInfo.BuyerEmail = receiverInfoEncrypt;
                                        break;
                                    case "buyeralipayno":
                                        notGetOAIDfield = true;
                                        queryInfo.BuyerAlipayNo = receiverInfoEncrypt;
                                        break;
                                    case "buyerno":
                                    case "buyernick":
                                        notGetOAIDfield = true;
                                        queryInfo.BuyerNick = receiverInfoEncrypt;
                                        break;
                                    case "receiveraddress":
                                        queryInfo.ReceiverAddress = receiverInfoEncrypt;
                                        break;
                                    case "receiverphone":
                                        queryInfo.ReceiverPhone = receiverInfoEncrypt;
                                        break;
                                    case "receivermobile":
                                        queryInfo.ReceiverMobile = receiverInfoEncrypt;
                                        break;
                                    case "receivername":
                                        queryInfo.ReceiverName = receiverInfoEncrypt;
                                        break;
                                }
                            }
                        }
                        //未手动修改收货人信息，或者非拆分的非换货订单，获取oaid解密
                        if ((isExchangeOaidDecrypt || notGetOAID) && (!isManualUpdateReceiverInfo || (!isSplit && orderType != 1)))
                        {
                            queryInfo.OAID = oaid;
                            //线下换货倒退的订单是没有oaid的 所以大换货都需要获取
                            if (string.IsNullOrEmpty(queryInfo.OAID))
                            {
                                var fullinfo = new { trade_fullinfo_get_response = new { trade = new { oaid = "" } } };
                                // A row without an OAID gets one from the full trade details,
                                // looked up by the resolved order number. The anonymous object
                                // gives the shape that is read back, and a null at any level
                                // leaves OAID as "".
                                queryInfo.OAID = convert.Fullinfo(strSessionKey, ConvertService.ConvertToInt64(queryInfo.EOrderId), fullinfo)?.trade_fullinfo_get_response?.trade?.oaid ?? "";
                            }
                            // An OAID alone is enough to queue the row, even when no encrypted
                            // column qualified.
                            if (!string.IsNullOrEmpty(queryInfo.OAID))
                            {
                                hasReceiverChanged = true;
                            }
                        }
                        // Rows with nothing to query are never queued, so they keep their loaded
                        // values.
                        if (hasReceiverChanged)
                        {
                            // The per-order flags travel with the query so that the second OAID
                            // pass can skip hand-edited exchange or split orders.
                            queryInfo.IsNotOaidDecryptField = notGetOAIDfield;
                            queryInfo.IsManualUpdateReceiverInfo = isManualUpdateReceiverInfo;
                            queryInfo.IsSplit = isSplit;
                            queryInfo.OrderType = orderType;
                            // Scene and SecretNoDays come from para with the defaults "1004" and
                            // 30, and an order status of 8 or 9 overrides them to "2001" and 1.
                            queryInfo.Scene = para.GetDicValueCaseInsensitive("Scene", "1004");
                            queryInfo.SecretNoDays = ConvertService.ConvertToInt(para.GetDicValueCaseInsensitive("SecretNoDays", "30"));
                            if (new[] { 8, 9 }.Contains(orderStatusID))
                            {
                                queryInfo.Scene = "2001";
                                queryInfo.SecretNoDays = 1;
                            }
                            arrQueryInfo.Add(queryInfo);
                            // This order's parameters are added to the shared API log entry. If no
                            // log matched the current id, a new one is created, and isnotAddApi
                            // makes the shared list get cleared after writing.
                            var apiLogModel = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                            if (apiLogModel == null)
                            {
                                apiLogModel = Commons.Common.GetApiLog("");
                                isnotAddApi = true;
                            }
                            if (apiLogModel != null)
                            {
                                // The Parameter list is created on first use. Entries added here
                                // have no guid until the next flush stamps one on them.
                                apiLogModel.Parameter ??= new List<ApiParameterModel>();
                                apiLogModel.Parameter.Add(new ApiParameterModel() { EOrderID = eOrderId, KSCustomer_ID = group.Key.KSCustomer_ID, PlatformID = platformID.ToString(), RetailOrderID = strRetailOrderID });
                            }

                            // At 20 queued queries the batch is flushed at once. Fewer than 20
                            // left after the loop are flushed by the matching block further down.
                            if (arrQueryInfo.Count >= 20)
                            {
                                // A fresh guid is stamped on every logged parameter that has none
                                // yet, which ties the entries added since the last flush to this
                                // batch. The same guid goes to each EncryptValueByOAID call of the
                                // batch.
                                Guid guid = Guid.NewGuid();
                                var apiLogModel2 = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                                if (apiLogModel2 != null && apiLogModel2.Parameter != null)
                                {
                                    apiLogModel2.Parameter.ForEach(s =>
                                    {
                                        if (s.guid == Guid.Empty)
                                        {
                                            s.guid = guid;
                                        }
                                    });
                                }
                                List<orderSensitiveInfo> lsOuterFields = null;

                                var lsGetDecryptRsp = new List<orderSensitiveInfo>();
                                // OAID path: all queued queries go to EncryptValueByOAID first.
                                // Those it hands back through lsOuterFields get a second try after
                                // their OAID is refreshed from the trade details.
                                if (notGetOAID)
                                {
                                    lsGetDecryptRsp = convert.EncryptValueByOAID(strSessionKey, strSellerNo, arrQueryInfo, ref lsOuterFields, guid);
                                    if (lsOuterFields.Count > 0)
                                    {
                                        // The leftovers are copied into an array before the second
                                        // call because lsOuterFields is passed by ref and may be
                                        // reassigned by it. Whatever it holds after that call goes
                                        // on to plain decryption.
                                        var lstOuterOrderFields = new orderSensitiveInfo[lsOuterFields.Count];
                                        foreach (var item in lsOuterFields)
                                        {
                                            var eOrderIdLong = ConvertService.ConvertToInt64(item.EOrderId);
                                            // An order number that converts to 0, or a hand-edited
                                            // receiver on an exchange or split order, gets no OAID
                                            // lookup. Such entries stay in the array and are still
                                            // sent with the OAID they already had.
                                            if (eOrderIdLong == 0
                                            || (item.IsManualUpdateReceiverInfo && (item.OrderType == 1 || item.IsSplit)))
                                                continue;
                                            var fullinfo = new { trade_fullinfo_get_response = new { trade = new { oaid = "" } } };
                                            item.OAID = convert.Fullinfo(strSessionKey, eOrderIdLong, fullinfo)?.trade_fullinfo_get_response?.trade?.oaid;
                                        }
                                        lsOuterFields.CopyTo(lstOuterOrderFields);
                                        var lsSendOAIDRequest = convert.EncryptValueByOAID(strSessionKey, strSellerNo, lstOuterOrderFields.ToList(), ref lsOuterFields, guid);
                                        if (lsSendOAIDRequest.Count > 0)
                                        {
                                            lsGetDecryptRsp.AddRange(lsSendOAIDRequest);
                                        }
                                    }
                                }
                                else if (isExchangeOaidDecrypt && !(arrQueryInfo.Count(s => s.OrderType == 1) < 1)) //补寄订单加密方法单做处理
                                {
                                    // Exchange handling with the OAID path off and at least one
                                    // exchange order (OrderType 1): only those orders go through
                                    // the OAID calls, and the rest are appended afterwards to the
                                    // plain decryption list.
                                    var lstExchangeReplenishmentOrder = arrQueryInfo.Where(s => s.OrderType == 1).ToList();
                                    lsGetDecryptRsp = convert.EncryptValueByOAID(strSessionKey, strSellerNo, lstExchangeReplenishmentOrder, ref lsOuterFields, guid);
                                    if (lsOuterFields.Count > 0)
                                    {
                                        var lstExchangeCompensationOrder = new orderSensitiveInfo[lsOuterFields.Count];
                                        foreach (var item in lsOuterFields)
                                        {
                                            var eOrderIdLong = ConvertService.ConvertToInt64(item.EOrderId);
                                            if (eOrderIdLong == 0
                                                || (item.IsManualUpdateReceiverInfo && (item.OrderType == 1 || item.IsSplit))) //修改收货人或者换货订单(大换货或者小换货)不获取OAID
                                                continue;
                                            var fullinfo = new { trade_fullinfo_get_response = new { trade = new { oaid = "", status = "" } } };
                                            var fullinfoRsp = convert.Fullinfo(strSessionKey, eOrderIdLong, fullinfo);
                                            item.OAID = fullinfoRsp?.trade_fullinfo_get_response?.trade?.oaid;
                                            //交易已结束或关闭时调整场景和有效天数
                                            var tradeStatus = ConvertService.ConvertToString(fullinfoRsp?.trade_fullinfo_get_response?.trade?.status).Trim().ToUpper();
                                            // A finished or closed trade switches that query to
                                            // scene "2001" for 1 day before it is resent, the same
                                            // override used for order status 8 or 9.
                                            if (new[] { "TRADE_FINISHED", "TRADE_CLOSED", "TRADE_CLOSED_BY_TAOBAO" }.Contains(tradeStatus))
                                            {
                                                item.Scene = "2001";
                                                item.SecretNoDays = 1;
                                            }
                                        }
                                        lsOuterFields.CopyTo(lstExchangeCompensationOrder);
                                        // The second call reuses the same session key, seller and
                                        // guid, and its results are merged with those of the first
                                        // call.
                                        var lsExchangeSendOAIDRequest = convert.EncryptValueByOAID(strSessionKey, strSellerNo, lstExchangeCompensationOrder.ToList(), ref lsOuterFields, guid);
                                        if (lsExchangeSendOAIDRequest.Count > 0)
                                        {
                                            lsGetDecryptRsp.AddRange(lsExchangeSendOAIDRequest);
                                        }
                                    }
                                    //将不是补寄订单的订单加入待解密列表
                                    if (arrQueryInfo.Count(s => s.OrderType != 1) > 0)
                                        lsOuterFields.AddRange(arrQueryInfo.Where(s => s.OrderType != 1).ToList());
                                }
                                else
                                {
                                    // With neither OAID handling nor exchange handling, the whole
                                    // batch is decrypted directly.
                                    lsOuterFields = arrQueryInfo;
                                }
                                if (lsOuterFields.Count > 0)
                                {
                                    // Whatever is still left is decrypted with the session key
                                    // alone, and those results are added to the ones from the OAID
                                    // calls.
                                    var lsGetDecryptRsps = convert.DecryptValue(strSessionKey, lsOuterFields);
                                    if (lsGetDecryptRsps.Count > 0)
                                    {
                                        lsGetDecryptRsp.AddRange(lsGetDecryptRsps);
                                    }
                                }

                                // Writes results into the group's rows in dt, matched by
                                // RetailOrderID. Rows from earlier batches are visited again but
                                // change only if this batch's results contain their id.
                                SetReceiverInfo(group, lsGetDecryptRsp, "RetailOrderID");
                                //写入敏感信息隐私增强表
                                SaveOrderSecretInfo(lsGetDecryptRsp);
                                // Clearing lets the next 20 rows form a new batch; results already
                                // written to dt are unaffected.
                                arrQueryInfo.Clear();
                            }
                        }
                    }

                    // Flushes the last partial batch with the same steps as the 20-query flush
                    // inside the loop.
                    if (arrQueryInfo.Count > 0)
                    {
                        Guid guid = Guid.NewGuid();

                        var apiLogModel = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                        if (apiLogModel != null && apiLogModel.Parameter != null)
                        {
                            apiLogModel.Parameter.ForEach(s =>
                            {
                                if (s.guid == Guid.Empty)
                                {
                                    s.guid = guid;
                                }
                            });
                        }
                        List<orderSensitiveInfo> lsEndOuterFields = null;

                        var lsGetDecryptRsp = new List<orderSensitiveInfo>();
                        if (notGetOAID)
                        {
                            // Unlike the in-loop OAID branch, the refresh here also reads the
                            // trade status and falls back to "" when no OAID comes back.
                            lsGetDecryptRsp = convert.EncryptValueByOAID(strSessionKey, strSellerNo, arrQueryInfo, ref lsEndOuterFields, guid);
                            if (lsEndOuterFields.Count > 0)
                            {
                                var lstEndOuterOrderFields = new orderSensitiveInfo[lsEndOuterFields.Count];
                                foreach (var item in lsEndOuterFields)
                                {
                                    var eOrderIdLong = ConvertService.ConvertToInt64(item.EOrderId);
                                    if (eOrderIdLong == 0
                                                || (item.IsManualUpdateReceiverInfo && (item.OrderType == 1 || item.IsSplit)))
                                        continue;
                                    var fullinfo = new { trade_fullinfo_get_response = new { trade = new { oaid = "", status = "" } } };
                                    var fullinfoRsp = convert.Fullinfo(strSessionKey, eOrderIdLong, fullinfo);
                                    item.OAID = fullinfoRsp?.trade_fullinfo_get_response?.trade?.oaid ?? "";
                                    var tradeStatus = ConvertService.ConvertToString(fullinfoRsp?.trade_fullinfo_get_response?.trade?.status).Trim().ToUpper();
                                    if (new[] { "TRADE_FINISHED", "TRADE_CLOSED", "TRADE_CLOSED_BY_TAOBAO" }.Contains(tradeStatus))
                                    {
                                        item.Scene = "2001";
                                        item.SecretNoDays = 1;
                                    }
                                }

                                lsEndOuterFields.CopyTo(lstEndOuterOrderFields);
                                var lsSendOAIDRequest = convert.EncryptValueByOAID(strSessionKey, strSellerNo, lstEndOuterOrderFields.ToList(), ref lsEndOuterFields, guid);
                                if (lsSendOAIDRequest.Count > 0)
                                {
                                    lsGetDecryptRsp.AddRange(lsSendOAIDRequest);
                                }
                            }
                        }
                        else if (isExchangeOaidDecrypt && !(arrQueryInfo.Count(s => s.OrderType == 1) < 0))
                        {
                            // Exchange orders go through the two OAID calls as in the in-loop
                            // flush, with the same status-based scene override.
                            var lstExchangeReplenishmentOrder = arrQueryInfo.Where(s => s.OrderType == 1).ToList();
                            lsGetDecryptRsp = convert.EncryptValueByOAID(strSessionKey, strSellerNo, lstExchangeReplenishmentOrder, ref lsEndOuterFields, guid);
                            if (lsEndOuterFields.Count > 0)
                            {
                                var lstExchangeCompensationOrder = new orderSensitiveInfo[lsEndOuterFields.Count];
                                foreach (var item in lsEndOuterFields)
                                {
                                    var eOrderIdLong = ConvertService.ConvertToInt64(item.EOrderId);
                                    if (eOrderIdLong == 0
                                                || (item.IsManualUpdateReceiverInfo && (item.OrderType == 1 || item.IsSplit)))
                                        continue;
                                    var fullinfo = new { trade_fullinfo_get_response = new { trade = new { oaid = "", status = "" } } };
                                    var fullinfoRsp = convert.Fullinfo(strSessionKey, eOrderIdLong, fullinfo);
                                    item.OAID = fullinfoRsp?.trade_fullinfo_get_response?.trade?.oaid;
                                    //交易已结束或关闭时调整场景和有效天数
                                    var tradeStatus = ConvertService.ConvertToString(fullinfoRsp?.trade_fullinfo_get_response?.trade?.status).Trim().ToUpper();
                                    if (new[] { "TRADE_FINISHED", "TRADE_CLOSED", "TRADE_CLOSED_BY_TAOBAO" }.Contains(tradeStatus))
                                    {
                                        item.Scene = "2001";
                                        item.SecretNoDays = 1;
                                    }
                                }
                                lsEndOuterFields.CopyTo(lstExchangeCompensationOrder);
                                var lstSendOAIDRequest = convert.EncryptValueByOAID(strSessionKey, strSellerNo, lstExchangeCompensationOrder.ToList(), ref lsEndOuterFields, guid);
                                if (lstSendOAIDRequest.Count > 0)
                                {
                                    lsGetDecryptRsp.AddRange(lstSendOAIDRequest);
                                }
                            }
                            // Non-exchange orders from the remaining batch are appended so the
                            // plain decryption below handles them.
                            if (arrQueryInfo.Count(s => s.OrderType != 1) > 0)
                                lsEndOuterFields.AddRange(arrQueryInfo.Where(s => s.OrderType != 1).ToList());
                        }
                        else
                        {
                            // Without OAID or exchange handling, the remaining batch is decrypted
                            // directly.
                            lsEndOuterFields = arrQueryInfo;
                        }

                        if (lsEndOuterFields.Count > 0)
                        {
                            var lsGetDecryptRsps = convert.DecryptValue(strSessionKey, lsEndOuterFields);
                            if (lsGetDecryptRsps.Count > 0)
                            {
                                lsGetDecryptRsp.AddRange(lsGetDecryptRsps);
                            }
                        }

                        // Same write-back by RetailOrderID over every row of the group.
                        SetReceiverInfo(group, lsGetDecryptRsp, "RetailOrderID");
                        //写入敏感信息隐私增强表
                        SaveOrderSecretInfo(lsGetDecryptRsp);
                    }
                    // The API log is written once per platform group, after all its batches. OMS
                    // groups and groups skipped earlier never reach this call.
                    Log.AsynWriteApiLog();
                    //保存到日志后清空
                    if (isnotAddApi)
                    {
                        // The shared list is cleared only when this method created a log entry
                        // itself. An entry that already matched ApiGuID stays for whoever created
                        // it.
                        SingleInstanceVariable.ApiLogs?.Clear();
                    }
                }
            }
            // dt holds decrypted values only for groups that were processed. Rows in skipped
            // groups, and rows never queued, keep their loaded values.
            return dt;
        }

        /// <summary>
        /// 获取淘宝订单真实物理订单号
        /// </summary>
        private static string GetRealEOrderID(Database db, DbConnection conn, DbTransaction trans, string strEOrderID, string strOldEOrderID, bool IsSplit, bool IsMerge, int OrderType, string strRetailOrderID,bool isHasOaid)
        {
            // Picks the order number to query for one row. Every branch reduces a comma-separated
            // id list to its numerically largest entry, e.g. "100,250,99" gives "250"; the
            // branches differ only in which list they start from.
            var findEorderID = "";
            //售后换货订单（换货小订单）
            if (OrderType == 1 && !isHasOaid && !string.IsNullOrEmpty(strOldEOrderID)) /*换货订单，直接取原物理订单编号的最大值（拆分订单和原订单的物理订单编号相同）*/
            {
                // An exchange order without an OAID that already has old numbers uses the largest
                // of them.
                findEorderID = strOldEOrderID.Split(',').OrderByDescending(s => ConvertService.ConvertToInt64(s)).First();
            }
            else
            {
                /*线下倒退换货订单查原物理订单编号*/
                if (IsSplit && OrderType == 1 && !isHasOaid && string.IsNullOrEmpty(strOldEOrderID))
                {
                    // A split exchange order without an OAID and without old numbers borrows
                    // OldEOrderID from the order found through its SplitRetailOrderID. If that is
                    // empty, the row's own largest EOrderID is used.
                    string oldEOrderId = string.Empty;
                    // As elsewhere in the decrypt path, the caller's database, connection and
                    // transaction are used only when db and conn are both set.
                    if (null != db && null != conn)
                    {
                        oldEOrderId = NewDal.Tool.GetScalar(db, conn, trans, "SELECT TOP 1 OldEOrderID  FROM KS2_RetailOrder CA WHERE CA.RetailOrderID=(SELECT TOP 1 SplitRetailOrderID FROM KS2_RetailOrder WHERE RetailOrderID='" + strRetailOrderID.Replace("'", "''") + "')")?.ToString();
                    }
                    else
                    {
                        oldEOrderId = NewDal.Tool.GetScalar("SELECT TOP 1 OldEOrderID  FROM KS2_RetailOrder CA WHERE CA.RetailOrderID=(SELECT TOP 1 SplitRetailOrderID FROM KS2_RetailOrder WHERE RetailOrderID='" + strRetailOrderID.Replace("'", "''") + "')")?.ToString();
                    }
                    if (!string.IsNullOrEmpty(oldEOrderId))
                    {
                        findEorderID = oldEOrderId.Split(',').OrderByDescending(s => ConvertService.ConvertToInt64(s)).First();
                    }
                    else
                    {
                        findEorderID = strEOrderID.Split(',').OrderByDescending(s => ConvertService.ConvertToInt64(s)).First();
                    }
                }
                else if (IsMerge && OrderType == 1 && string.IsNullOrEmpty(strOldEOrderID))
                {
                    // A merged exchange order without old numbers takes the top OldEOrderID, by
                    // descending sort, among the orders whose MergeRetailOrderID is this order,
                    // falling back to its own EOrderID list.
                    string oldEOrderId = string.Empty;
                    if (null != db && null != conn)
                    {
                        oldEOrderId = NewDal.Tool.GetScalar(db, conn, trans, "SELECT TOP 1 OldEOrderID  FROM KS2_RetailOrder CA WHERE CA.MergeRetailOrderID='" + strRetailOrderID.Replace("'", "''") + "' ORDER BY CA.OldEOrderID DESC")?.ToString();
                    }
                    else
                    {
                        oldEOrderId = NewDal.Tool.GetScalar("SELECT TOP 1 OldEOrderID  FROM KS2_RetailOrder CA WHERE CA.MergeRetailOrderID='" + strRetailOrderID.Replace("'", "''") + "' ORDER BY CA.OldEOrderID DESC")?.ToString();
                    }
                    if (!string.IsNullOrEmpty(oldEOrderId))
                    {
                        findEorderID = oldEOrderId.Split(',').OrderByDescending(s => ConvertService.ConvertToInt64(s)).First();
                    }
                    else
                    {
                        findEorderID = strEOrderID.Split(',').OrderByDescending(s => ConvertService.ConvertToInt64(s)).First();
                    }
                }
                else
                {
                    // Any other order uses the largest id in its own EOrderID list.
                    findEorderID = strEOrderID.Split(',').OrderByDescending(s => ConvertService.ConvertToInt64(s)).First();
                }
            }

            // A resolved number that starts with "O" or "H" in any case, and differs from the old
            // number, is looked up in KS2_RetailOrder by EOrderID among rows that have a non-empty
            // OldEOrderID.
            if (findEorderID.ToUpper().Trim() != strOldEOrderID.ToUpper().Trim() && (findEorderID.ToUpper().StartsWith("O") || findEorderID.ToUpper().StartsWith("H")))
            {
                DataTable dtOldEOID = null;
                if (null != db && null != conn)
                {
                    dtOldEOID = NewDal.Tool.GetTableData(db, conn, trans, "KS2_RetailOrder", "TOP 1 OldEOrderID, IsSplit, OrderType, RetailOrderID", " AND EOrderID='" + findEorderID.Replace("'", "''") + "' AND ISNULL(OldEOrderID,'') <> '' ").Tables[0];
                }
                else
                {
                    dtOldEOID = NewDal.Tool.GetTableData("KS2_RetailOrder", "TOP 1 OldEOrderID, IsSplit, OrderType, RetailOrderID", " AND EOrderID='" + findEorderID.Replace("'", "''") + "' AND ISNULL(OldEOrderID,'') <> '' ").Tables[0];
                }

                if (dtOldEOID.Rows.Count > 0)
                {
                    // The found row's old number, split flag, order type and RetailOrderID replace
                    // the local values before resolution restarts; merge and OAID are treated as
                    // false in the restart.
                    strOldEOrderID = ConvertService.ConvertToString(dtOldEOID.Rows[0]["OldEOrderID"]);
                    if (!string.IsNullOrWhiteSpace(strOldEOrderID))
                    {
                        IsSplit = ConvertService.ConvertToBool(dtOldEOID.Rows[0]["IsSplit"]);
                        OrderType = ConvertService.ConvertToInt(dtOldEOID.Rows[0]["OrderType"]);
                        strRetailOrderID = ConvertService.ConvertToString(dtOldEOID.Rows[0]["RetailOrderID"]);
                        // The old number is passed as both the current and the old list, so a
                        // single-value list resolves to itself and the O/H check stops there. When
                        // no row is found, the O/H number is returned as it is.
                        findEorderID = GetRealEOrderID(db, conn, trans, strOldEOrderID, strOldEOrderID, IsSplit, false, OrderType, strRetailOrderID, false);
                    }
                }
            }
            return findEorderID;
        }

        /// <summary>
        /// Copies API results into a group's rows. Each row's value in ColumnName is matched,
        /// trimmed, against a result's OrderNo, and the first matching result wins. Only non-blank
        /// result fields overwrite, so a field the API left empty keeps the row's current value.
        /// </summary>
        private static void SetReceiverInfo(IGrouping<object, DataRow> groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp, string ColumnName)
        {
            foreach (var orderInfo in groupOrder)
            {
                var strEOrderID = orderInfo[ColumnName].ToString();
                var getDecryptRsp = lsGetDecryptRsp.Find(a => a.OrderNo.Trim() == strEOrderID.Trim());
                if (getDecryptRsp != null)
                {
                    if (!string.IsNullOrWhiteSpace(getDecryptRsp.ReceiverAddress))
                    {
                        orderInfo["ReceiverAddress"] = getDecryptRsp.ReceiverAddress;
                    }
                    if (!string.IsNullOrWhiteSpace(getDecryptRsp.ReceiverName))
                    {
                        orderInfo["ReceiverName"] = getDecryptRsp.ReceiverName;
                    }
                    if (!string.IsNullOrWhiteSpace(getDecryptRsp.ReceiverPhone))
                    {
                        orderInfo["ReceiverPhone"] = getDecryptRsp.ReceiverPhone;
                    }
                    if (!string.IsNullOrWhiteSpace(getDecryptRsp.ReceiverMobile))
                    {
                        orderInfo["ReceiverMobile"] = getDecryptRsp.ReceiverMobile;
                    }
                    // The API's BuyerNick goes into the BuyerNo column, mirroring how
                    // BuyerNoEncrypt was sent as BuyerNick.
                    if (!string.IsNullOrWhiteSpace(getDecryptRsp.BuyerNick))
                    {
                        orderInfo["BuyerNo"] = getDecryptRsp.BuyerNick;
                    }
                    if (!string.IsNullOrWhiteSpace(getDecryptRsp.BuyerAlipayNo))
                    {
                        orderInfo["BuyerAlipayNo"] = getDecryptRsp.BuyerAlipayNo;
                    }
                    if (!string.IsNullOrWhiteSpace(getDecryptRsp.BuyerEmail))
                    {
                        orderInfo["BuyerEmail"] = getDecryptRsp.BuyerEmail;
                    }
                }
            }
        }

        /// <summary>
        /// Encrypts on a copy. The copy gets ciphertext in place of plaintext for orders whose
        /// customer has a usable session key, and that copy is returned. Keys come from
        /// GetKsCustomerSessionKey for the customers in the input, and the key rows are grouped by
        /// customer so each customer's rows use its own key.
        /// </summary>
        public static System.Data.DataTable EncryptReceiverInfo(System.Data.DataTable retailOrderData)
        {
            // DataTable.Copy duplicates structure and data, so the input table itself is not
            // written by this method.
            System.Data.DataTable sendData = retailOrderData.Copy();
            KS2_SafeLog kS2_Safe = new KS2_SafeLog();
            System.Data.DataTable dtKS = kS2_Safe.GetKsCustomerSessionKey(1, retailOrderData);
            // A null key table means nothing is encrypted, and the plain copy is returned.
            if (dtKS != null)
            {
                Torvoza.Kingshop.Api.TaoBaoSafe.OrderDecrypt convert = new Torvoza.Kingshop.Api.TaoBaoSafe.OrderDecrypt();
                var enumerableRows = dtKS.AsEnumerable();
                var groupData = enumerableRows.GroupBy(a => ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim());
                foreach (var group in groupData)
                {
                    if (string.IsNullOrWhiteSpace(group.Key))
                        continue;
                    //第三方OMS加密
                    var isOMSEncryption = ConvertService.ConvertToBool(group.First()["IsOMSEncryption"]);
                    // Customers flagged for OMS encryption are skipped, so their rows stay
                    // plaintext in the copy.
                    if (isOMSEncryption)
                        continue;
                    var strSessionKey = ConvertService.ConvertToString(group.First()["SessionKey"]);
                    if (string.IsNullOrWhiteSpace(strSessionKey))
                        continue;
                    var dtSessionKeyOverdue = ConvertService.ConvertToDateTime(group.First()["SessionKeyOverdue"]);
                    // Stricter than decryption: a key is refused once the current time is within
                    // one day of its overdue time. A key overdue at noon tomorrow is already
                    // refused at noon today.
                    if (dtSessionKeyOverdue == null
                                || dtSessionKeyOverdue == DateTime.MinValue
                                || dtSessionKeyOverdue == DateTime.MaxValue
                                || dtSessionKeyOverdue.AddDays(-1) <= DateTime.Now) //过期时间少一天取消一个SessionKey考虑到日期中间隔了一天之久
                        continue;
                    // Only customers whose first key row has PlatformID 1 are encrypted.
                    var platformID = ConvertService.ConvertToInt(group.First()["PlatformID"]);
                    if (platformID != 1)
                        continue;
                    // Select filters the copy by customer id, so only this customer's rows are
                    // built here and later updated by SetEnCryptInfo.
                    var foundRow = sendData.Select("KSCustomer_ID='" + group.Key + "'");
                    var lsQueryInfo = new List<string>();
                    var arrQueryInfo = new List<orderSensitiveInfo>();
                    foreach (var orderInfo in foundRow)
                    {
                        bool hasReceiverChanged = false;
                        var queryInfo = new orderSensitiveInfo();
                        // OrderNo carries RetailOrderID so SetEnCryptInfo can match the results
                        // back to rows.
                        queryInfo.OrderNo = orderInfo["RetailOrderID"].ToString();
                        {
                            // A field is sent only when its IsOriginal flag doesn't convert to
                            // true and its column exists. With false as the fallback, a row
                            // without the flag has that field treated as changed and encrypted.
                            if (!CustomConvert.ToBool(orderInfo.DataRowGetColValue("IsOriginalReceiverName"), false))
                            {
                                if (sendData.Columns.Contains("ReceiverName"))
                                {
                                    queryInfo.ReceiverName = orderInfo["ReceiverName"].ToString();
                                    hasReceiverChanged = true;
                                }
                            }
                            if (!CustomConvert.ToBool(orderInfo.DataRowGetColValue("IsOriginalReceiverMobile"), false))
                            {
                                if (sendData.Columns.Contains("ReceiverMobile"))
                                {
                                    queryInfo.ReceiverMobile = orderInfo["ReceiverMobile"].ToString();
                                    hasReceiverChanged = true;
                                }
                            }
                            if (!CustomConvert.ToBool(orderInfo.DataRowGetColValue("IsOriginalReceiverPhone"), false))
                            {
                                if (sendData.Columns.Contains("ReceiverPhone"))
                                {
                                    queryInfo.ReceiverPhone = orderInfo["ReceiverPhone"].ToString();
                                    hasReceiverChanged = true;
                                }
                            }
                            if (!CustomConvert.ToBool(orderInfo.DataRowGetColValue("IsOriginalAddress"), false))
                            {
                                if (sendData.Columns.Contains("ReceiverAddress"))
                                {
                                    queryInfo.ReceiverAddress = orderInfo["ReceiverAddress"].ToString();
                                    hasReceiverChanged = true;
                                }
                            }
                            if (!CustomConvert.ToBool(orderInfo.DataRowGetColValue("IsOriginalBuyerNo"), false))
                            {
                                if (sendData.Columns.Contains("BuyerNo"))
                                {
                                    // BuyerNo is sent in the BuyerNick property, the same mapping
                                    // the decrypt side uses.
                                    queryInfo.BuyerNick = orderInfo["BuyerNo"].ToString();
                                    hasReceiverChanged = true;
                                }
                            }
                            if (!CustomConvert.ToBool(orderInfo.DataRowGetColValue("IsOriginalBuyerAlipayNo"), false))
                            {
                                if (sendData.Columns.Contains("BuyerAlipayNo"))
                                {
                                    queryInfo.BuyerAlipayNo = orderInfo["BuyerAlipayNo"].ToString();
                                    hasReceiverChanged = true;
                                }
                            }
                            if (!CustomConvert.ToBool(orderInfo.DataRowGetColValue("IsOriginalBuyerEmail"), false))
                            {
                                if (sendData.Columns.Contains("BuyerEmail"))
                                {
                                    queryInfo.BuyerEmail = orderInfo["BuyerEmail"].ToString();
                                    hasReceiverChanged = true;
                                }
                            }
                            // Rows whose fields are all marked original or have no column are not
                            // sent and keep their plaintext.
                            if (hasReceiverChanged)
                                arrQueryInfo.Add(queryInfo);
                        }
                    }
                    if (arrQueryInfo.Count > 0)
                    {
                        // One EncryptValue call per customer carries all of its rows; unlike
                        // decryption, there is no batch limit of 20 here.
                        var lsGetDecryptRsp = convert.EncryptValue(strSessionKey, arrQueryInfo);
                        SetEnCryptInfo(foundRow, lsGetDecryptRsp);
                    }
                }
            }
            return sendData;
        }

        /// <summary>
        /// Applies encryption results to the given rows, matched by trimmed RetailOrderID against
        /// trimmed OrderNo. A value is taken only when it is recognised as ciphertext; it is then
        /// written to both the Encrypt and StringIndex columns, and the plaintext column is
        /// emptied. A value that comes back unencrypted leaves that field in plaintext, and the
        /// rows need the Encrypt and StringIndex columns for every field that is replaced.
        /// </summary>
        private static void SetEnCryptInfo(DataRow[] groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp)
        {
            foreach (var orderInfo in groupOrder)
            {
                var strEOrderID = orderInfo["RetailOrderID"].ToString();
                var getDecryptRsp = lsGetDecryptRsp.Find(a => a.OrderNo.Trim() == strEOrderID.Trim());
                if (getDecryptRsp != null)
                {
                    if (!string.IsNullOrWhiteSpace(getDecryptRsp.ReceiverName)
                            && isEncryptData(getDecryptRsp.ReceiverName, "simple"))
                    {
                        orderInfo["ReceiverNameEncrypt"] = getDecryptRsp.ReceiverName; //防止有值 所以重新赋值加密字段
                        orderInfo["ReceiverNameStringIndex"] = getDecryptRsp.ReceiverName;
                        orderInfo["ReceiverName"] = string.Empty;
                    }
                    if (!string.IsNullOrWhiteSpace(getDecryptRsp.ReceiverPhone)
                            && isEncryptData(getDecryptRsp.ReceiverPhone, "simple"))
                    {
                        orderInfo["ReceiverPhoneEncrypt"] = getDecryptRsp.ReceiverPhone;
                        orderInfo["ReceiverPhoneStringIndex"] = getDecryptRsp.ReceiverPhone;
                        orderInfo["ReceiverPhone"] = string.Empty;
                    }
                    // Mobile numbers are checked with the "phone" type and the other fields with
                    // "simple", the same split the decrypt side uses.
                    if (!string.IsNullOrWhiteSpace(getDecryptRsp.ReceiverMobile)
                            && isEncryptData(getDecryptRsp.ReceiverMobile, "phone"))
                    {
                        orderInfo["ReceiverMobileEncrypt"] = getDecryptRsp.ReceiverMobile;
                        orderInfo["ReceiverMobileStringIndex"] = getDecryptRsp.ReceiverMobile;
                        orderInfo["ReceiverMobile"] = string.Empty;
                    }
                    if (!string.IsNullOrWhiteSpace(getDecryptRsp.BuyerNick)
                            && isEncryptData(getDecryptRsp.BuyerNick, "simple"))
                    {
                        orderInfo["BuyerNoEncrypt"] = getDecryptRsp.BuyerNick;
                        orderInfo["BuyerNoStringIndex"] = getDecryptRsp.BuyerNick;
                        orderInfo["BuyerNo"] = string.Empty;
                    }
                    if (!string.IsNullOrWhiteSpace(getDecryptRsp.BuyerAlipayNo)
                            && isEncryptData(getDecryptRsp.BuyerAlipayNo, "simple"))
                    {
                        orderInfo["BuyerAlipayNoEncrypt"] = getDecryptRsp.BuyerAlipayNo;
                        orderInfo["BuyerAlipayNoStringIndex"] = getDecryptRsp.BuyerAlipayNo;
                        orderInfo["BuyerAlipayNo"] = string.Empty;
                    }
                    if (!string.IsNullOrWhiteSpace(getDecryptRsp.BuyerEmail)
                            && isEncryptData(getDecryptRsp.BuyerEmail, "simple"))
                    {
                        orderInfo["BuyerEmailEncrypt"] = getDecryptRsp.BuyerEmail;
                        orderInfo["BuyerEmailStringIndex"] = getDecryptRsp.BuyerEmail;
                        orderInfo["BuyerEmail"] = string.Empty;
                    }
                }
            }
        }

        /*
         * 校验是否是加密标识的数据
         */
        public static bool isEncryptData(string value, string type = "simple")
        {
            // Delegates to SecurityClient.IsEncryptData from the platform SDK. type selects the
            // format that is checked: "simple" by default, and "phone" for mobile numbers.
            if (SecurityClient.IsEncryptData(value, type))
                return true;
            return false;
        }

        public static orderSensitiveInfo CalculateStringIndex(string sessionKey, orderSensitiveInfo queryInfo, System.Data.DataTable dtKSCust = null)
        {
            // Same as the overload below with isFX false, so a blank session key is looked up from
            // dtKSCust.
            return CalculateStringIndex(sessionKey, queryInfo, false, dtKSCust);
        }
        /// <summary>
        /// Returns the first entry SearchValue gives for a single query. No usable key, an empty
        /// result or any exception all yield a new, empty orderSensitiveInfo, so callers can't tell
        /// a failure from no match.
        /// </summary>
        public static orderSensitiveInfo CalculateStringIndex(string sessionKey, orderSensitiveInfo queryInfo, bool isFX, System.Data.DataTable dtKSCust = null)
        {
            try
            {
                // With isFX true, the given key is passed to SearchValue as it is, even when
                // blank.
                if (!isFX && string.IsNullOrWhiteSpace(sessionKey))
                {
                    KS2_SafeLog kS2_Safe = new KS2_SafeLog();
                    System.Data.DataTable dtKSSessionKey = kS2_Safe.GetKsCustomerSessionKey(1, dtKSCust);
                    // Key rows are read in table order, and the loop stops at the first key that
                    // is non-blank and not within one day of its overdue time.
                    foreach (System.Data.DataRow dr in dtKSSessionKey.Rows)
                    {
                        var dtSessionKeyOverdue = ConvertService.ConvertToDateTime(dr["SessionKeyOverdue"]);
                        if (dtSessionKeyOverdue == null
                            || dtSessionKeyOverdue == DateTime.MinValue
                            || dtSessionKeyOverdue == DateTime.MaxValue
                            || dtSessionKeyOverdue.AddDays(-1) <= DateTime.Now)
                            continue;
                        sessionKey = ConvertService.ConvertToString(dr["SessionKey"]).Trim();
                        if (!string.IsNullOrWhiteSpace(sessionKey))
                            break;
                    }
                    // When no row gives a usable key, the method returns an empty result without
                    // calling the API.
                    if (string.IsNullOrWhiteSpace(sessionKey))
                        return new orderSensitiveInfo();
                }
                Torvoza.Kingshop.Api.TaoBaoSafe.OrderDecrypt convert = new Torvoza.Kingshop.Api.TaoBaoSafe.OrderDecrypt();
                // The query is wrapped in a one-element list because SearchValue works on lists;
                // only its first result is used.
                var lstQueryInfo = new List<Torvoza.Kingshop.Api.TaoBaoSafe.orderSensitiveInfo> { queryInfo };
                var searchValues = convert.SearchValue(sessionKey, lstQueryInfo);
                if (searchValues.Count > 0)
                {
                    return searchValues[0];
                }
                return new orderSensitiveInfo();
            }
            catch (Exception)
            {
                return new orderSensitiveInfo();
            }
        }

        /// <summary>
        /// Asks the central service for the list of order ids that match the given receiver values.
        /// Only mobile, name, phone and the date range are copied from the query, so address and
        /// buyer fields play no part in the search.
        /// </summary>
        public static List<string> CentralCalculateStringIndex(string ksCustomer_ID, orderSensitiveInfo queryInfo)
        {
            Torvoza.Kingshop.Api.CentralSafe.orderSensitiveInfo param = new Torvoza.Kingshop.Api.CentralSafe.orderSensitiveInfo()
            {
                ReceiverMobile = queryInfo.ReceiverMobile,
                ReceiverName = queryInfo.ReceiverName,
                ReceiverPhone = queryInfo.ReceiverPhone,
                startDate = queryInfo.startDate,
                endDate = queryInfo.endDate
            };
            Torvoza.Kingshop.Api.CentralSafe.OrderDecrypt convert = new Torvoza.Kingshop.Api.CentralSafe.OrderDecrypt();
            var strTemplateCode = "taobao";
            string KSCustomer_ID = ksCustomer_ID;
            // A null customer id is sent to the query as an empty string. The option value then
            // selects the template code in the same way as the OMS decrypt branch, with "taobao"
            // as the default.
            var plateformId = ConvertService.ConvertToString(Common.Dal.Commons.GetScalar("SELECT TOP 1 CA.[Data] FROM KS2_Options CA WHERE CA.KSCustomer_ID='" + (KSCustomer_ID ?? "").Replace("'", "''") + "' AND CA.[Key]='KS2_AccessThridPartType'")).Trim(); //配置模板问题  目前只查配置的第一个平台模板
            switch (plateformId)
            {
                case "1":
                    strTemplateCode = "E3";
                    break;
                case "2":
                    strTemplateCode = "jushuitan";
                    break;
                case "3":
                    strTemplateCode = "wangdiantong";
                    break;
                case "4":
                    strTemplateCode = "youzan";
                    break;
                case "5":
                    strTemplateCode = "weifuyou";
                    break;
                case "6":
                    strTemplateCode = "juyi";
                    break;
            }
            // The customer id, the chosen template code and the reduced query go to the central
            // service, and its list is returned as it is.
            return convert.GetEncryptionOrderIdList(KSCustomer_ID, strTemplateCode, param);
        }

        /// <summary>
        /// Saves decrypted mobile numbers that look like virtual numbers, one row per order id,
        /// order number and number. The table from GetOrderSecretInfoTable serves as both the
        /// container and the duplicate check, so repeats within the same list are dropped too.
        /// Results without OrderNo, EOrderId or mobile are ignored, and nothing is saved when no
        /// row is added.
        /// </summary>
        private static void SaveOrderSecretInfo(List<Torvoza.Kingshop.Api.TaoBaoSafe.orderSensitiveInfo> lsGetDecryptRsp)
        {
            // The pattern needs a 1 followed by ten digits, then one of '-', '|', '#' or '转', then
            // four digits, e.g. "12345678901-1234". It is not anchored, so a match inside a longer
            // string also counts.
            string rule = @"(1[0-9]{10})([-|#|转])([0-9]{4})"; //判断是否是虚拟号规则

            var safeRetailOrder = new SafeRetailOrder();
            var secretInfoDt = safeRetailOrder.GetOrderSecretInfoTable();
            foreach (var item in lsGetDecryptRsp)
            {
                if (string.IsNullOrWhiteSpace(item.OrderNo) ||
                    string.IsNullOrWhiteSpace(item.EOrderId) ||
                    string.IsNullOrWhiteSpace(item.ReceiverMobile))
                    continue;
                if (!Regex.IsMatch(item.ReceiverMobile, rule)) continue;
                // A row with the same RetailOrderID, EOrderID and number is skipped, whether it
                // was in the table as returned or was added earlier in this loop.
                if (secretInfoDt.AsEnumerable()
                        .Where(s => ConvertService.ConvertToString(s["RetailOrderID"]) == item.OrderNo
                                        && ConvertService.ConvertToString(s["EOrderID"]) == item.EOrderId
                                        && ConvertService.ConvertToString(s["Secret_no"]) == item.ReceiverMobile)
                        .Count() > 0)
                    continue; //已经保存的
                var dr = secretInfoDt.NewRow();
                dr["RetailOrderID"] = item.OrderNo;
                dr["EOrderID"] = item.EOrderId;
                // PlatformID is fixed at 1 because the only callers are the platform decrypt
                // batches, which handle PlatformID 1 groups only.
                dr["PlatformID"] = 1;
                dr["Scene"] = item.Scene;
                dr["Secret_no"] = item.ReceiverMobile;
                dr["Secret_no_days"] = item.SecretNoDays;
                // A missing expiry defaults to 30 days from now. The log line masks the number
                // with HideMobile, e.g. "139****5678" for an 11-digit number.
                if (item.Secret_no_expire_time == null)
                {
                    dr["Secret_no_expire_time"] = DateTime.Now.AddDays(30);
                    Log.Instance.SaveLog("TaoBaoSafeController.SaveOrderSecretInfo", "零售订单号:" + item.OrderNo + " 收件人电话:" + HideMobile(item.ReceiverMobile) + " 接口返回节点Secret_no_expire_time为空,默认当前时间加30天");
                }
                else
                {
                    dr["Secret_no_expire_time"] = item.Secret_no_expire_time;
                }
                // Scene and SecretNoDays come from the query as set in the batch, including the
                // "2001" and 1-day override for closed or finished trades.
                dr["Privacy_protection"] = item.Privacy_protection;
                secretInfoDt.Rows.Add(dr);
            }
            if (secretInfoDt.Rows.Count > 0)
            {
                // All new rows go to the asynchronous save in a single call.
                safeRetailOrder.SaveOrderSecretInfoAysn(secretInfoDt);
            }
        }
    }
}
