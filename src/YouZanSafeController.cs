/*
 * Masks receiver contact fields for display and converts receiver name, mobile, phone and address
 * between ciphertext and plaintext in order DataTables for one platform code. Decryption first
 * looks up the stored encrypted values for the input orders. It then groups them by trimmed
 * KSCustomer_ID, sends at most 100 entries per call to OrderDecrypt.DecryptValue, and writes the
 * results back through SetReceiverInfo. Encryption does the same on a copy of the input, using
 * EncryptValue and SetEnCryptInfo. Decryption also adds one parameter entry per order to the
 * shared API log, stamps each batch with a Guid before its call, and starts the asynchronous log
 * write once at the end.
 */
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Kingshop.Api.CentralSafe;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Dal.Safe;
using Torvoza.Kingshop.NewDal.Safe;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;

namespace Torvoza.Kingshop.SafeController
{
    public class YouZanSafeController
    {
        /// <summary>
        /// Platform code used to filter rows, query stored keys and values, and tag every decrypt
        /// and encrypt call; a group whose first row carries a different PlatformID is skipped.
        /// </summary>
        private static readonly int PlatformID = 20;

        /// <summary>
        /// Picks a mask by column name. Both phone columns share the mobile mask, and any other
        /// name, null included, returns the value unchanged.
        /// </summary>
        public static string HideValue(string moduleName, string value)
        {
            switch (moduleName)
            {
                case "ReceiverMobile":
                case "ReceiverPhone":
                    return HideMobile(value);

                case "ReceiverName":
                    return HideName(value);

                case "ReceiverAddress":
                    return HideAddress(value);

                default:
                    return value;
            }
        }

        /// <summary>
        /// Keeps the first three and last four characters of the trimmed value and stars the rest.
        /// A null, blank or shorter-than-8 value is returned trimmed, without masking.
        /// </summary>
        public static string HideMobile(string mobile)
        {
            mobile = mobile?.Trim();
            if (string.IsNullOrWhiteSpace(mobile) || mobile.Length < 8)
            {
                return mobile;
            }

            char[] replaceCharArr = mobile.ToCharArray();
            // Example: "12345678901" has length 11, so indexes 3 to 6 are replaced, giving
            // "123****8901"; at length 8 only index 3 is starred.
            for (int i = 3; i < mobile.Length - 4; i++)
            {
                replaceCharArr[i] = '*';
            }

            return new string(replaceCharArr);
        }

        /// <summary>
        /// Keeps only the first character of the trimmed name, so "Abc" becomes "A**". A single
        /// character, blank or null value is returned as it is after trimming.
        /// </summary>
        public static string HideName(string name)
        {
            name = name?.Trim();
            if (string.IsNullOrWhiteSpace(name) || name.Length < 2)
            {
                return name;
            }

            char[] replaceCharArr = name.ToCharArray();
            for (int i = 1; i < name.Length; i++)
            {
                replaceCharArr[i] = '*';
            }

            return new string(replaceCharArr);
        }

        /// <summary>
        /// Unlike the other masks, blank input is returned untrimmed. Otherwise every digit
        /// character of the trimmed address is replaced, so "Room 12" becomes "Room **".
        /// </summary>
        public static string HideAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return address;
            }

            address = address.Trim();
            char[] replaceCharArr = address.ToCharArray();
            for (int i = 0; i < address.Length; i++)
            {
                int num;
                // Each character is parsed on its own as an int, so only single digit characters
                // succeed; letters, signs and spaces are kept.
                replaceCharArr[i] = (int.TryParse(replaceCharArr[i].ToString(), out num) ? '*' : replaceCharArr[i]);
            }

            return new string(replaceCharArr);
        }

        /// <summary>
        /// Builds a table with the order key and the four receiver columns that the copy-back in
        /// DecryptDataTableReceiverInfo reads. The columns are added without a type, so they hold
        /// strings.
        /// </summary>
        public static DataTable GetEmptyDataTableForReceiverInfo()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("RetailOrderID");
            dt.Columns.Add("ReceiverMobile");
            dt.Columns.Add("ReceiverName");
            dt.Columns.Add("ReceiverPhone");
            dt.Columns.Add("ReceiverAddress");
            return dt;
        }

        /// <summary>
        /// 解密报文
        /// </summary>
        /// <param name="retailOrderData">订单数据</param>
        /// <param name="notProcessAddress">是否不处理地址</param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress = false)
        {
            // Passing null db and conn makes DecryptReceiverInfo read the stored values outside
            // any transaction of the caller.
            DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, null, null, null);
        }

        /// <summary>
        /// Decrypts receiver fields in place. The decrypted values come back in the table returned
        /// by DecryptReceiverInfo and are copied onto every input row with the same RetailOrderID.
        /// </summary>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, Database db, DbConnection conn, DbTransaction trans)
        {
            // If the input has a PlatformID column and none of its rows holds this platform's
            // code, the call ends before any lookup. Without that column, all rows go on to the
            // lookup.
            if (retailOrderData.Columns.Contains("PlatformID"))
            {
                DataRow[] dataRows = retailOrderData.Select("PlatformID='" + PlatformID.ToString() + "'");
                if (dataRows.Length == 0)
                {
                    return;
                }
            }

            DataTable dataTable = DecryptReceiverInfo(retailOrderData, db, conn, trans);
            if (dataTable != null && dataTable.Rows.Count > 0)
            {
                foreach (DataRow dataRow in dataTable.Rows)
                {
                    string retailOrderId = ConvertService.ConvertToString(dataRow["RetailOrderID"]);
                    // Single quotes are doubled so that an order ID containing one still forms a
                    // valid filter expression; a null ID filters on an empty string.
                    DataRow[] dataRows = retailOrderData.Select("RetailOrderID='" + (retailOrderId ?? string.Empty).Replace("'", "''") + "'");
                    foreach (DataRow orderRow in dataRows)
                    {
                        // Each receiver column is copied only when the input table has it, so
                        // tables holding only some of these columns are accepted.
                        if (retailOrderData.Columns.Contains("ReceiverName"))
                        {
                            orderRow["ReceiverName"] = dataRow["ReceiverName"];
                        }

                        if (retailOrderData.Columns.Contains("ReceiverMobile"))
                        {
                            orderRow["ReceiverMobile"] = dataRow["ReceiverMobile"];
                        }

                        if (retailOrderData.Columns.Contains("ReceiverPhone"))
                        {
                            orderRow["ReceiverPhone"] = dataRow["ReceiverPhone"];
                        }

                        // With notProcessAddress set, the input keeps its current address while
                        // the other three fields are overwritten.
                        if (retailOrderData.Columns.Contains("ReceiverAddress") && !notProcessAddress)
                        {
                            orderRow["ReceiverAddress"] = dataRow["ReceiverAddress"];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Overload without a connection: the lookup goes through GetOrderEncryptInfo without db,
        /// connection or transaction.
        /// </summary>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData)
        {
            return DecryptReceiverInfo(retailOrderData, null, null, null);
        }

        /// <summary>
        /// Returns the stored-values table itself, with its receiver columns rewritten in place by
        /// SetReceiverInfo, or the empty or null lookup result. The input table goes to the lookup
        /// and is otherwise only checked for which receiver columns it has.
        /// </summary>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, Database db, DbConnection conn, DbTransaction trans)
        {
            SafeRetailOrder safeRetailOrder = new SafeRetailOrder();

            DataTable lsKS2_SafeLogTB = new DataTable();

            // The connection-bound lookup is used only when both db and conn are given; trans may
            // still be null on that path.
            if (db != null && conn != null)
            {
                lsKS2_SafeLogTB = safeRetailOrder.GetOrderEncryptInfo(PlatformID, retailOrderData, db, conn, trans);
            }
            else
            {
                lsKS2_SafeLogTB = safeRetailOrder.GetOrderEncryptInfo(PlatformID, retailOrderData);
            }

            bool isNewApiLog = false;
            if ((lsKS2_SafeLogTB != null) && (lsKS2_SafeLogTB.Rows.Count > 0))
            {
                OrderDecrypt orderDecrypt = new OrderDecrypt();

                //按客户分批次解密
                var orders = lsKS2_SafeLogTB.AsEnumerable().GroupBy(a => ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim());

                foreach (var groupOrder in orders)
                {
                    // Rows with a blank customer ID are left out of every batch and keep their
                    // stored values.
                    if (string.IsNullOrWhiteSpace(groupOrder.Key))
                    {
                        continue;
                    }
                    // Only the first row of a group is checked, so that row's PlatformID decides
                    // whether the whole group is processed or skipped.
                    if (ConvertService.ConvertToInt(groupOrder.First()["PlatformID"]) != PlatformID)
                    {
                        continue;
                    }
                    List<orderSensitiveInfo> lsSensitiveinfo = new List<orderSensitiveInfo>();
                    foreach (DataRow row in groupOrder)
                    {
                        string orderId = row["EOrderID"].ToString();
                        string orderNo = row["RetailOrderID"].ToString();
                        string ReceiverName = row["ReceiverNameEncrypt"].ToString();
                        string ReceiverMobile = row["ReceiverMobileEncrypt"].ToString();
                        string ReceiverPhone = row["ReceiverPhoneEncrypt"].ToString();
                        string ReceiverAddress = row["ReceiverAddressEncrypt"].ToString();

                        bool isValues = false;
                        orderSensitiveInfo model = new orderSensitiveInfo();
                        // A field is sent only when the input table has that column and the stored
                        // value has the ciphertext shape that isEncryptData checks. Plaintext or
                        // empty stored values are therefore never sent to DecryptValue.
                        if (!string.IsNullOrWhiteSpace(ReceiverName) && retailOrderData.Columns.Contains("ReceiverName") && isEncryptData(ReceiverName))
                        {
                            isValues = true;
                            model.ReceiverName = ReceiverName;
                        }
                        if (!string.IsNullOrWhiteSpace(ReceiverMobile) && retailOrderData.Columns.Contains("ReceiverMobile") && isEncryptData(ReceiverMobile))
                        {
                            isValues = true;
                            model.ReceiverMobile = ReceiverMobile;
                        }
                        if (!string.IsNullOrWhiteSpace(ReceiverPhone) && retailOrderData.Columns.Contains("ReceiverPhone") && isEncryptData(ReceiverPhone))
                        {
                            isValues = true;
                            model.ReceiverPhone = ReceiverPhone;
                        }
                        if (!string.IsNullOrWhiteSpace(ReceiverAddress) && retailOrderData.Columns.Contains("ReceiverAddress") && isEncryptData(ReceiverAddress))
                        {
                            isValues = true;
                            model.ReceiverAddress = ReceiverAddress;
                        }

                        // An order with no field to decrypt adds nothing to the batch and no log
                        // parameter.
                        if (isValues)
                        {
                            model.OrderNo = orderNo;
                            model.EOrderID = orderNo;
                            lsSensitiveinfo.Add(model);

                            #region 日志添加
                            // When no shared log entry exists, one is created here and marked new
                            // so the shared log list is cleared after writing. Each order is
                            // added to Parameter.
                            Torvoza.Kingshop.Commons.ApiLogModel apiLog = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                            if (apiLog == null)
                            {
                                apiLog = Torvoza.Kingshop.Commons.Common.GetApiLog(string.Empty);
                                isNewApiLog = true;
                            }
                            if (apiLog != null)
                            {
                                // Parameter is created when null, so the Add below always has a
                                // list to append to.
                                apiLog.Parameter ??= new List<Commons.ApiParameterModel>();
                                apiLog.Parameter.Add(new Commons.ApiParameterModel()
                                {
                                    EOrderID = orderId,
                                    KSCustomer_ID = groupOrder.Key,
                                    PlatformID = PlatformID.ToString(),
                                    RetailOrderID = orderNo
                                }
                                    );
                            }


                            #endregion
                        }

                        // Flushes once the batch reaches 100 entries. For example, 250 eligible
                        // orders for one customer are sent as 100 and 100, then 50 after the loop.
                        if (lsSensitiveinfo.Count > 99)
                        {
                            // A new Guid per batch is also passed to DecryptValue, so a batch's
                            // log parameters and its call share one identifier.
                            Guid guid = Guid.NewGuid();

                            // 取出日志对象,替换为 Guid 将来可以根据Guid来获取日志对象
                            Torvoza.Kingshop.Commons.ApiLogModel logModel = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                            if (logModel != null && logModel.Parameter != null)
                            {
                                // Every log parameter still without a Guid gets this batch's Guid,
                                // which ties the entries added since the last flush to this call.
                                // Earlier entries keep the Guid of their own batch.
                                logModel.Parameter.ForEach(s => { if (s.guid == Guid.Empty) { s.guid = guid; } });
                            }

                            // SetReceiverInfo matches results back to the group's rows by trimmed
                            // OrderNo, so rows whose order is not in the response keep their
                            // stored values.
                            List<orderSensitiveInfo> lsGetDecryptRsp = orderDecrypt.DecryptValue(groupOrder.Key, PlatformID, lsSensitiveinfo, guid);

                            SetReceiverInfo(groupOrder, lsGetDecryptRsp, "RetailOrderID");

                            // Clearing lets the customer's remaining orders start a new batch.
                            lsSensitiveinfo.Clear();
                        }
                    }

                    // Sends the rest of the group, fewer than 100 entries, with the same Guid
                    // stamping as a full batch.
                    if (lsSensitiveinfo.Count > 0)
                    {

                        Guid guid = Guid.NewGuid();

                        // 取出日志对象,替换为 Guid 将来可以根据Guid来获取日志对象
                        Torvoza.Kingshop.Commons.ApiLogModel logModel = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                        if (logModel != null && logModel.Parameter != null)
                        {
                            logModel.Parameter.ForEach(s => { if (s.guid == Guid.Empty) { s.guid = guid; } });
                        }

                        List<orderSensitiveInfo> lsGetDecryptRsp = orderDecrypt.DecryptValue(groupOrder.Key, PlatformID, lsSensitiveinfo, guid);

                        SetReceiverInfo(groupOrder, lsGetDecryptRsp, "RetailOrderID");
                    }
                }
                // Runs once after all groups, and only when stored values were found.
                Torvoza.Common.Dal.Log.AsynWriteApiLog();//写接口日志
                if (isNewApiLog)
                {
                    SingleInstanceVariable.ApiLogs?.Clear();
                }
            }
            return lsKS2_SafeLogTB;
        }

        /// <summary>
        /// Encrypts receiver fields on a copy of the input, so the caller's table is unchanged. The
        /// copy gets ciphertext in its Encrypt and StringIndex columns, which the input must
        /// already have, for each order whose response values pass isEncryptData.
        /// </summary>
        public static DataTable EncryptReceiverInfo(DataTable retailOrderData)
        {
            DataTable dataTable = retailOrderData.Copy();
            KS2_SafeLog logData = new KS2_SafeLog();

            DataTable lsKS2_SafeLogTB = new DataTable();

            // The session-key table decides which customers are processed. Its rows are used only
            // for the customer ID and the platform check; the order data comes from the copy.
            lsKS2_SafeLogTB = logData.GetKsCustomerSessionKeyByThird(PlatformID, retailOrderData);

            if (lsKS2_SafeLogTB != null && lsKS2_SafeLogTB.Rows.Count > 0)
            {
                OrderDecrypt orderDecrypt = new OrderDecrypt();

                //按客户分批次加密
                var orders = lsKS2_SafeLogTB.AsEnumerable().GroupBy(a => ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim());

                foreach (var groupOrder in orders)
                {
                    if (string.IsNullOrWhiteSpace(groupOrder.Key))
                    {
                        continue;
                    }
                    if (ConvertService.ConvertToInt(groupOrder.First()["PlatformID"]) != PlatformID)
                    {
                        continue;
                    }
                    // Rows of the copy are chosen by customer ID, with quotes doubled in the
                    // filter, so the copy needs a KSCustomer_ID column.
                    DataRow[] dataRows = dataTable.Select("KSCustomer_ID='" + groupOrder.Key.Replace("'", "''") + "'");
                    List<orderSensitiveInfo> lsSensitiveinfo = new List<orderSensitiveInfo>();
                    foreach (DataRow dr in dataRows)
                    {

                        bool isValues;
                        orderSensitiveInfo model = new orderSensitiveInfo()
                        {
                            OrderNo = dr["RetailOrderID"].ToString(),
                            EOrderID = dr["RetailOrderID"].ToString()
                        };

                        isValues = false;

                        // A field is sent unless its IsOriginal flag converts to true, with false
                        // passed as the fallback; an empty value is still sent.
                        if (!Commons.CustomConvert.ToBool(Commons.Extension.DataRowGetColValue(dr, "IsOriginalReceiverName"), false))
                        {
                            if (dataTable.Columns.Contains("ReceiverName"))
                            {
                                model.ReceiverName = dr["ReceiverName"].ToString();
                                isValues = true;
                            }
                        }
                        if (!Commons.CustomConvert.ToBool(Commons.Extension.DataRowGetColValue(dr, "IsOriginalReceiverMobile"), false))
                        {
                            if (dataTable.Columns.Contains("ReceiverMobile"))
                            {
                                model.ReceiverMobile = dr["ReceiverMobile"].ToString();
                                isValues = true;
                            }
                        }
                        if (!Commons.CustomConvert.ToBool(Commons.Extension.DataRowGetColValue(dr, "IsOriginalReceiverPhone"), false))
                        {
                            if (dataTable.Columns.Contains("ReceiverPhone"))
                            {
                                model.ReceiverPhone = dr["ReceiverPhone"].ToString();
                                isValues = true;
                            }
                        }

                        // The address flag column is IsOriginalAddress, not
                        // IsOriginalReceiverAddress, so a row needs that exact name to keep its
                        // address out of the batch.
                        if (!Commons.CustomConvert.ToBool(Commons.Extension.DataRowGetColValue(dr, "IsOriginalAddress"), false))
                        {
                            if (dataTable.Columns.Contains("ReceiverAddress"))
                            {
                                model.ReceiverAddress = dr["ReceiverAddress"].ToString();
                                isValues = true;
                            }
                        }
                        if (isValues)
                        {
                            lsSensitiveinfo.Add(model);
                        }

                        // Uses the same 100-entry flush as decryption. Each batch response is
                        // applied to all of the customer's rows, and rows missing from that
                        // response are left unchanged.
                        if (lsSensitiveinfo.Count > 99)
                        {
                            List<orderSensitiveInfo> lsGetDecryptRsp = orderDecrypt.EncryptValue(groupOrder.Key, PlatformID, lsSensitiveinfo);
                            SetEnCryptInfo(dataRows, lsGetDecryptRsp);
                            lsSensitiveinfo.Clear();
                        }
                    }

                    // Sends the rest of the customer's rows, fewer than 100 entries.
                    if (lsSensitiveinfo.Count > 0)
                    {
                        List<orderSensitiveInfo> lsGetDecryptRsp = orderDecrypt.EncryptValue(groupOrder.Key, PlatformID, lsSensitiveinfo);
                        SetEnCryptInfo(dataRows, lsGetDecryptRsp);
                    }
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Writes each returned ciphertext into both its Encrypt and its StringIndex column. A
        /// response value that fails isEncryptData leaves both columns unchanged.
        /// </summary>
        private static void SetEnCryptInfo(DataRow[] groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp)
        {
            foreach (DataRow dr in groupOrder)
            {
                string strOrderNo = dr["RetailOrderID"].ToString();
                // Find returns the first response entry whose trimmed OrderNo equals the row's;
                // any later duplicates are ignored.
                orderSensitiveInfo model = lsGetDecryptRsp.Find(a => a.OrderNo.Trim() == strOrderNo.Trim());
                if (model != null)
                {
                    if (!string.IsNullOrWhiteSpace(model.ReceiverAddress) && isEncryptData(model.ReceiverAddress))
                    {
                        dr["ReceiverAddressEncrypt"] = model.ReceiverAddress;
                        dr["ReceiverAddressStringIndex"] = model.ReceiverAddress;
                    }
                    if (!string.IsNullOrWhiteSpace(model.ReceiverName) && isEncryptData(model.ReceiverName))
                    {
                        dr["ReceiverNameEncrypt"] = model.ReceiverName;
                        dr["ReceiverNameStringIndex"] = model.ReceiverName;
                    }
                    if (!string.IsNullOrWhiteSpace(model.ReceiverPhone) && isEncryptData(model.ReceiverPhone))
                    {
                        dr["ReceiverPhoneEncrypt"] = model.ReceiverPhone;
                        dr["ReceiverPhoneStringIndex"] = model.ReceiverPhone;
                    }
                    if (!string.IsNullOrWhiteSpace(model.ReceiverMobile) && isEncryptData(model.ReceiverMobile))
                    {
                        dr["ReceiverMobileEncrypt"] = model.ReceiverMobile;
                        dr["ReceiverMobileStringIndex"] = model.ReceiverMobile;
                    }
                }
            }
        }

        /// <summary>
        /// 加密报文
        /// </summary>
        /// <param name="ksCustomer_ID">客户编号</param>
        /// <param name="queryInfo">待加密的收件人信息</param>
        /// <returns></returns>
        public static orderSensitiveInfo EncryptReceiverInfo(string ksCustomer_ID, orderSensitiveInfo queryInfo)
        {
            // With no customer ID given, the first row of the platform's session-key lookup
            // supplies one. If that lookup finds nothing, an empty model is returned without
            // calling EncryptValue.
            if (string.IsNullOrWhiteSpace(ksCustomer_ID))
            {
                KS2_SafeLog logData = new KS2_SafeLog();
                DataTable dtSessionKey = logData.GetKsCustomerSessionKeyByThird(PlatformID, null);
                if (dtSessionKey != null && dtSessionKey.Rows.Count > 0)
                {
                    ksCustomer_ID = ConvertService.ConvertToString(dtSessionKey.Rows[0]["KSCustomer_ID"]);
                }
            }
            if (string.IsNullOrWhiteSpace(ksCustomer_ID))
            {
                return new orderSensitiveInfo();
            }
            OrderDecrypt orderDecrypt = new OrderDecrypt();
            // Only the first response entry is returned; an empty response gives an empty model,
            // the same as a missing customer.
            List<orderSensitiveInfo> lsGetDecryptRsp = orderDecrypt.EncryptValue(ksCustomer_ID, PlatformID, new List<orderSensitiveInfo>() { queryInfo });
            if (lsGetDecryptRsp.Count > 0)
            {
                return lsGetDecryptRsp[0];
            }
            return new orderSensitiveInfo();
        }

        /// <summary>
        /// 是否是加密数据
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool isEncryptData(string value)
        {
            // Checks for the ciphertext shape: at least 4 characters after trimming, a dollar sign
            // at both ends, exactly two non-empty segments, and a last segment that parses as a
            // decimal. Example: "$abc$2$" splits into "abc" and "2" and passes; "$abc$" has one
            // segment and fails.
            if (string.IsNullOrWhiteSpace(value) || value.Trim().Length < 4)
            {
                return false;
            }
            string symbol = "$";
            // StartsWith and EndsWith test the untrimmed value, so leading or trailing spaces make
            // the check fail.
            if (value.StartsWith(symbol) && value.EndsWith(symbol))
            {
                // RemoveEmptyEntries drops empty pieces, so "$$a$$1$$" also yields the two
                // segments "a" and "1" and passes.
                string[] values = value.Split(new string[] { symbol }, StringSplitOptions.RemoveEmptyEntries);
                if (values.Length == 2)
                {
                    string endvalue = values[values.Length - 1];
                    decimal result;
                    if (decimal.TryParse(endvalue, out result))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Applies decrypted values to each row of a group, matched through the named column. For
        /// this platform it then appends the last four digits of a hyphenated mobile to the name
        /// and the address.
        /// </summary>
        internal static void SetReceiverInfo(IGrouping<string, DataRow> groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp, string ColumnName)
        {
            // The pattern is unanchored: a 1 followed by ten digits, a hyphen and four digits,
            // found anywhere in the value.
            string strEncryptMobile = @"(1[0-9]{10})-([0-9]{4})";
            foreach (DataRow dr in groupOrder)
            {
                string strOrderNo = dr[ColumnName].ToString();
                orderSensitiveInfo model = lsGetDecryptRsp.Find(a => a.OrderNo.Trim() == strOrderNo.Trim());
                if (model != null)
                {
                    // Blank response values never overwrite the row, so a field the batch did not
                    // carry keeps its stored value.
                    if (!string.IsNullOrWhiteSpace(model.ReceiverAddress))
                    {
                        dr["ReceiverAddress"] = model.ReceiverAddress;
                    }
                    if (!string.IsNullOrWhiteSpace(model.ReceiverName))
                    {
                        dr["ReceiverName"] = model.ReceiverName;
                    }
                    if (!string.IsNullOrWhiteSpace(model.ReceiverPhone))
                    {
                        dr["ReceiverPhone"] = model.ReceiverPhone;
                    }
                    if (!string.IsNullOrWhiteSpace(model.ReceiverMobile))
                    {
                        dr["ReceiverMobile"] = model.ReceiverMobile;
                    }
                }
                // Runs for every row of the group, including rows with no response entry, so it
                // also acts on a stored mobile already in that format.
                if (ConvertService.ConvertToInt(groupOrder.First()["PlatformID"]) == PlatformID)
                {
                    string replaceMobile = ConvertService.ConvertToString(dr["ReceiverMobile"]);
                    //解密后为加密手机号格式才操作
                    if (Regex.IsMatch(replaceMobile, strEncryptMobile))
                    {
                        var lastMobileSplit = replaceMobile.Split('-').LastOrDefault();
                        // Guards against extra hyphens: "12345678901-0042-7" matches the pattern,
                        // but its last piece "7" is not four characters long, so nothing is
                        // appended.
                        if (lastMobileSplit.Length == 4)
                        {
                            // Example: mobile "12345678901-0042" turns name "Abc" into
                            // "Abc[0042]". The EndsWith check stops a repeated call from adding
                            // the tag twice, and blank names or addresses get no tag.
                            if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(dr["ReceiverName"])) && !ConvertService.ConvertToString(dr["ReceiverName"]).EndsWith("[" + lastMobileSplit + "]"))
                            {
                                dr["ReceiverName"] = ConvertService.ConvertToString(dr["ReceiverName"]) + "[" + lastMobileSplit + "]";
                            }
                            if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(dr["ReceiverAddress"])) && !ConvertService.ConvertToString(dr["ReceiverAddress"]).EndsWith("[" + lastMobileSplit + "]"))
                            {
                                dr["ReceiverAddress"] = ConvertService.ConvertToString(dr["ReceiverAddress"]) + "[" + lastMobileSplit + "]";
                            }
                        }
                    }
                }
            }
        }
    }
}
