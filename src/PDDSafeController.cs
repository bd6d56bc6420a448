/*
 * Converts order receiver details (name, mobile, phone, address) between plaintext and the
 * delimited encrypted form that isEncryptData recognises, using DataTables keyed by RetailOrderID.
 * Decryption loads the stored encrypted columns and groups rows by KSCustomer_ID. It sends at most
 * 20 orders per OrderDecrypt.DecryptValue call, writes the results into the loaded table, and
 * DecryptDataTableReceiverInfo then copies them into the caller's table. Encryption blanks
 * plaintext in a copy, sends batches of 20 to EncryptValue, keeps cipher text plus a GetIndexData
 * index, and copies back only the fields that came back encrypted. DoSendWms builds one warehouse
 * request per order, picking plaintext or cipher text per field, and then saves the index values.
 * Each overload that receives a Database and DbConnection runs its queries on that connection and
 * transaction; the other overloads use the data layer's default access.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Torvoza.Kingshop.NewDal.Safe;
using System.Data;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using Torvoza.Kingshop.Dal.JDSafe;
using Torvoza.Core;
using Torvoza.Kingshop.Api.PDDSafe;
using System.Linq;
using Torvoza.Kingshop.Commons;
using Torvoza.Fgs.DAL;
using Torvoza.Kingshop.Api.PDDARK;
using Torvoza.Kingshop.NewDal;
using Torvoza.Common.Dal;

namespace Torvoza.Kingshop.SafeController
{
    /// <summary>
    /// Holds only static members and no per-call state, so every method can be called
    /// independently; the only shared value is the service URL read at type initialisation.
    /// </summary>
    public class PDDSafeController
    {
        /// <summary>
        /// Read once, when the type is first used; changing the option afterwards has no effect in
        /// the running process. Only CalculateStringIndex uses it, while decryption takes its URL
        /// from the KS2_PDDNewServiceUrl column of the loaded rows.
        /// </summary>
        static string newPDDCloudServiceUrl = OptionsSetNet.GetOptionDataByName("PDDServiceUrl");

        /// <summary>
        /// Sent as both client_id and target_client_id of the ARK request built in DoSendWms.
        /// </summary>
        private const string _pddAppKey = "YOUR_PDD_APP_KEY";

        /// <summary>
        /// Sent as appSecret together with _pddAppKey when DoSendWms builds the ARKControl.
        /// </summary>
        private const string _pddSecrec = "YOUR_PDD_APP_SECRET";

        /// <summary>
        /// Wraps the single input in a one-element list for OrderDecrypt.CalculateStringIndex and
        /// unwraps the first result.
        /// </summary>
        public static orderSensitiveInfo CalculateStringIndex(orderSensitiveInfo queryInfo)
        {
            OrderDecrypt r_Order = new OrderDecrypt();
            List<orderSensitiveInfo> serializableOrderSensitiveInfo = r_Order.CalculateStringIndex(new List<orderSensitiveInfo>() { queryInfo },
                "",
                newPDDCloudServiceUrl);
            // An empty result list becomes a new blank orderSensitiveInfo, so callers always get
            // an object rather than null.
            if (serializableOrderSensitiveInfo.Count > 0)
            {
                return serializableOrderSensitiveInfo[0];
            }
            else
            {
                return new orderSensitiveInfo();
            }
        }

        #region 加密数据判断

        /// <summary>
        /// Extracts the index part of an encrypted value, or returns string.Empty when the value is
        /// not in the double-trailing-delimiter form. The first character is the delimiter, and the
        /// value must also end with it twice. For '#' or '$', "#abcd#X#5##" (X being 44 or more
        /// base64 characters) splits into ["abcd", X, "5"] and returns "#abcd#", with the
        /// delimiters kept. For '~', "~X~efgh~5~~" returns "efgh" bare, and the 44-character
        /// minimum applies to the first segment instead.
        /// </summary>
        public static string GetIndexData(string data, int type)
        {
            char begin1 = '#';
            char begin2 = '$';
            char begin3 = '~';
            // Matches whole strings made of four-character base64 groups with an optional padded
            // final group; isEncryptData uses the same pattern.
            string base64Pattern = "^(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=)?$";//用正则表达式可以判断Base64编码
            // Anything shorter than 44 characters cannot hold the 44-character segment that both
            // accepted layouts require, so it is rejected before any splitting.
            if (data == null || data.Length < 44)
            {
                return string.Empty;
            }
            else if (data[0] != data[data.Length - 1])
            {
                return string.Empty;
            }

            // The delimiter is taken from the data itself; here any character is accepted, and
            // only '#', '$' and '~' can produce a result further down.
            char[] separators = new char[] { data[0] };

            // RemoveEmptyEntries drops the empty pieces between the doubled trailing delimiters,
            // so "#a#b#5##" yields three parts, not five.
            string[] parts = data.Split(separators, StringSplitOptions.RemoveEmptyEntries);

            long n;
            // The last segment must parse as a long, e.g. the "5" in "#abcd#X#5##"; a non-numeric
            // tail means the value is treated as not encrypted.
            if (parts == null || parts.Length < 2 || !long.TryParse(parts[parts.Length - 1], out n))
            {
                return string.Empty;
            }

            if (separators[0] == begin1 || separators[0] == begin2)
            {
                // Requires the second-to-last character to be the delimiter as well; a single
                // trailing delimiter, as in "#X#5#", gives no index.
                if (data[0] == data[data.Length - 2])
                {
                    if (parts.Length == 3)
                    {
                        bool isMatch1 = Regex.IsMatch(parts[0], base64Pattern);
                        bool isMatch2 = Regex.IsMatch(parts[1], base64Pattern);
                        if (isMatch1 && isMatch2 && parts[1].Length >= 44)
                        {
                            // The index segment keeps its surrounding '#' or '$', so stored
                            // indexes carry the delimiter that marks their kind.
                            return data[0].ToString() + parts[0] + data[0].ToString();
                        }
                    }
                }
            }
            else if (separators[0] == begin3)
            {
                if (data[0] == data[data.Length - 2])
                {
                    if (parts.Length == 3)
                    {
                        bool isMatch1 = Regex.IsMatch(parts[0], base64Pattern);
                        bool isMatch2 = Regex.IsMatch(parts[1], base64Pattern);
                        if (isMatch1 && isMatch2 && parts[0].Length >= 44)
                        {
                            // For '~' values the index is the second segment and is returned
                            // without delimiters, unlike the '#' and '$' case.
                            return parts[1];
                        }
                    }
                }
            }
            // Reached by every shape that fails the checks above, including other delimiters and
            // wrong segment counts.
            return string.Empty;

        }

        /// <summary>
        /// Returns the first delimited segment when type is 1 and the second segment otherwise,
        /// splitting on all three delimiters at once. The input must be non-null, and must have at
        /// least two non-empty segments when type is not 1, because the array is indexed without a
        /// length check. Example: "#abcd#X#5##" gives "abcd" for type 1 and X for any other type.
        /// </summary>
        public static string GetEncryptData(string data, int type)
        {
            char begin1 = '#';
            char begin2 = '$';
            char begin3 = '~';
            char[] separators = new char[] { begin1, begin2, begin3 };

            string[] parts = data.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            if (type == 1)
            {
                return parts[0];
            }
            else
            {
                return parts[1];
            }
        }

        /// <summary>
        /// 是否加密数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool isEncryptData(string data)
        {
            // Accepts two layouts: the double-trailing-delimiter form that GetIndexData parses
            // (three parts), and a single-trailing form with two parts, a base64 segment of at
            // least 44 characters followed by an integer. For example, "$Y$9$" with Y being 44
            // base64 characters returns true. Callers use this as the sole test of whether a
            // stored field still needs decrypting or came back encrypted.
            char begin1 = '#';
            char begin2 = '$';
            char begin3 = '~';
            string base64Pattern = "^(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=)?$";//用正则表达式可以判断Base64编码
            // Null and short strings return false instead of throwing, so callers can pass raw
            // column text without checking it first.
            if (data == null || data.Length < 44)
            {
                return false;
            }
            else if (data[0] != data[data.Length - 1])
            {
                return false;
            }

            char[] separators = new char[] { data[0] };

            string[] parts = data.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            long n;
            // The trailing integer segment is required in both layouts; without it the value
            // counts as plaintext.
            if (parts == null || parts.Length < 2 || !long.TryParse(parts[parts.Length - 1], out n))
            {
                return false;
            }
            if (separators[0] == begin1 || separators[0] == begin2)
            {
                // Double-trailing form: both leading segments must be base64, and for '#' and '$'
                // the 44-character minimum is checked on the second segment.
                if (data[0] == data[data.Length - 2])
                {
                    if (parts.Length != 3)
                    {
                        return false;
                    }
                    return Regex.IsMatch(parts[0], base64Pattern) && Regex.IsMatch(parts[1], base64Pattern) && parts[1].Length >= 44;
                }
                else
                {
                    // Single-trailing form: exactly the base64 segment and the integer, e.g. ["Y",
                    // "9"].
                    if (parts.Length != 2)
                    {
                        return false;
                    }
                    return Regex.IsMatch(parts[0], base64Pattern) && parts[0].Length >= 44;
                }

            }
            else if (separators[0] == begin3)
            {
                // For '~' the layouts match the '#'/'$' ones, except that the double-trailing form
                // puts the 44-character minimum on the first segment.
                if (data[0] == data[data.Length - 2])
                {
                    if (parts.Length != 3)
                    {
                        return false;
                    }
                    return Regex.IsMatch(parts[0], base64Pattern) && Regex.IsMatch(parts[1], base64Pattern) && parts[0].Length >= 44;
                }
                else
                {
                    if (parts.Length != 2)
                    {
                        return false;
                    }
                    return Regex.IsMatch(parts[0], base64Pattern) && parts[0].Length >= 44;
                }
            }
            else
            {
                // Any other leading character means the value is not in an encrypted layout.
                return false;
            }

        }

        #endregion

        #region 解密
        /// <summary>
        /// 解密订单信息
        /// </summary>
        /// <param name="retailOrderData"></param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData)
        {
            // Runs without a shared connection or transaction and also overwrites the address.
            DecryptDataTableReceiverInfo(retailOrderData, false, null, null, null);
        }
        /// <summary>
        /// 解密订单信息
        /// <param name="notProcessAddress">是否不处理地址</param>
        /// </summary>
        /// <param name="retailOrderData"></param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, Database db, DbConnection conn, DbTransaction trans)
        {
            // DecryptReceiverInfo returns its own loaded table rather than editing the caller's,
            // so its decrypted values are copied across here row by row.
            var processData = DecryptReceiverInfo(retailOrderData, db, conn, trans);
            if (processData != null && processData.Rows.Count > 0)
            {
                foreach (DataRow row in processData.Rows)
                {
                    var retailOrderID = Torvoza.Core.ConvertService.ConvertToString(row["RetailOrderID"]);
                    // Several caller rows may share a RetailOrderID; every one of them receives
                    // the same decrypted values.
                    DataRow[] rows = retailOrderData.Select("RetailOrderID='" + retailOrderID + "'");
                    foreach (DataRow orderRow in rows)
                    {
                        //解密地址信息
                        if (retailOrderData.Columns.Contains("ReceiverName"))
                        {
                            orderRow["ReceiverName"] = row["ReceiverName"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverMobile"))
                        {
                            orderRow["ReceiverMobile"] = row["ReceiverMobile"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverPhone"))
                        {
                            orderRow["ReceiverPhone"] = row["ReceiverPhone"];
                        }
                        // With notProcessAddress set, the caller's address is left as it was while
                        // name, mobile and phone are still replaced.
                        if (retailOrderData.Columns.Contains("ReceiverAddress") && !notProcessAddress)
                        {
                            orderRow["ReceiverAddress"] = row["ReceiverAddress"];
                        }

                    }
                }
            }
        }

        /// <summary>
        /// 解密订单信息
        /// </summary>
        /// <param name="retailOrderData"></param>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, Database db, DbConnection conn, DbTransaction trans)
        {

            // Loads the encrypted receiver columns for the given orders, decrypts them per
            // customer group in batches, and writes the plaintext into that loaded table, which is
            // returned. The caller's table is only read, for its column names.
            KS2_JDSafe kS2_Safe = new KS2_JDSafe();
            DataTable lsData = new DataTable();
            // The caller's connection is used only when both db and conn are given; trans may be
            // null on that path.
            if (db != null && conn != null)
            {
                lsData = kS2_Safe.GetOrderEncryptInfoPDD(retailOrderData, db, conn, trans);
            }
            else
            {
                lsData = kS2_Safe.GetOrderEncryptInfoPDD(retailOrderData);
            }
            bool isCreateApiLogs = false;
            if (lsData != null && lsData.Rows.Count > 0)
            {
                var order = new OrderDecrypt();
                var allRows = lsData.AsEnumerable();

                // Rows are grouped by trimmed KSCustomer_ID because session key, platform and log
                // entries are all taken per customer.
                IEnumerable<IGrouping<string, DataRow>> shopGroup = allRows.GroupBy(a => Torvoza.Core.ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim());

                string serviceUrl = string.Empty;
                // The service URL is read from the first loaded row and applies to every group; if
                // the column is absent, an empty URL is passed.
                if (lsData.Columns.Contains("KS2_PDDNewServiceUrl"))
                {
                    serviceUrl = lsData.Rows[0]["KS2_PDDNewServiceUrl"].ToString();
                }

                foreach (IGrouping<string, DataRow> groupOrder in shopGroup)
                {
                    // Rows without a customer ID are left as loaded, still encrypted.
                    if (string.IsNullOrWhiteSpace(groupOrder.Key))
                    {
                        continue;
                    }
                    // The first row's SessionKey stands for the whole group; a group without one
                    // is skipped and its rows stay encrypted.
                    var sessionkey = Torvoza.Core.ConvertService.ConvertToString(groupOrder.First()["SessionKey"]);
                    if (string.IsNullOrWhiteSpace(sessionkey))
                    {
                        continue;
                    }

                    var platformid = Torvoza.Core.ConvertService.ConvertToInt(groupOrder.First()["PlatformID"]);

                    // Only groups whose first row has PlatformID 29 are decrypted; other groups
                    // pass through unchanged.
                    if (platformid != 29)
                    {
                        continue;
                    }
                    //需要处理的订单信息 包括加密数据对应的
                    List<orderSensitiveInfo> lsGetDecryptReq = new List<orderSensitiveInfo>();
                    // Holds the platform order IDs reported through WaybillTypeReport before each
                    // DecryptValue call; it is filled and cleared together with lsGetDecryptReq so
                    // both describe the same batch.
                    List<string> lsNeedDecrptyOrders = new List<string>();
                    foreach (DataRow row in groupOrder)
                    {
                        var eorderid = Torvoza.Core.ConvertService.ConvertToString(row["EOrderID"]);
                        var oldeorderid = Torvoza.Core.ConvertService.ConvertToString(row["OldEOrderID"]);
                        var isManual = Torvoza.Core.ConvertService.ConvertToBool(row["IsManual"]);
                        // A non-blank OldEOrderID replaces EOrderID for the lookup and for the
                        // request.
                        if (!string.IsNullOrWhiteSpace(oldeorderid))
                        {
                            eorderid = oldeorderid;
                        }
                        // Rows with no platform order ID, IDs beginning with O or H in either
                        // case, and manual orders are never sent for decryption.
                        if (string.IsNullOrWhiteSpace(eorderid) || eorderid.ToUpper().StartsWith("O") || eorderid.ToUpper().StartsWith("H") || isManual)
                        {
                            continue; //如果订单为空 或者是O、H开头的 则无法查询 跳过
                        }

                        var retailOrderID = row["RetailOrderID"].ToString();
                        var sinfo = new orderSensitiveInfo();
                        var receiver_name = row["ReceiverNameEncrypt"].ToString();
                        var receiver_mobile = row["ReceiverMobileEncrypt"].ToString();
                        var receiver_telephone = row["ReceiverPhoneEncrypt"].ToString();
                        var receiver_address = row["ReceiverAddressEncrypt"].ToString();
                        var isAdd = false;
                        // A field is requested only if its stored value passes isEncryptData and
                        // the caller's table has the matching plaintext column, so fields the
                        // caller does not show are not decrypted.
                        if (!string.IsNullOrWhiteSpace(receiver_name) && isEncryptData(receiver_name) && retailOrderData.Columns.Contains("ReceiverName"))
                        {
                            isAdd = true;
                            sinfo.receiver_name = receiver_name;
                        }
                        if (!string.IsNullOrWhiteSpace(receiver_mobile) && isEncryptData(receiver_mobile) && retailOrderData.Columns.Contains("ReceiverMobile"))
                        {
                            isAdd = true;
                            sinfo.receiver_mobile = receiver_mobile;
                        }
                        if (!string.IsNullOrWhiteSpace(receiver_telephone) && isEncryptData(receiver_telephone) && retailOrderData.Columns.Contains("ReceiverPhone"))
                        {
                            isAdd = true;
                            sinfo.receiver_telephone = receiver_telephone;
                        }
                        if (!string.IsNullOrWhiteSpace(receiver_address) && isEncryptData(receiver_address) && retailOrderData.Columns.Contains("ReceiverAddress"))
                        {
                            isAdd = true;
                            sinfo.receiver_address = receiver_address;
                        }
                        if (isAdd)
                        {
                            sinfo.orders_no = retailOrderID;

                            // EOrderID may be a comma-separated list. Each non-blank ID is looked
                            // up in KS2_RetailOrder, and the first ID with a row supplies any
                            // encrypted values that pass the API client's check, after which the
                            // loop stops. For "A1,,B2", where only B2 has a row, B2's values are
                            // used and sinfo.eorderid becomes "B2"; if no ID has a row, the last
                            // non-blank ID is kept.
                            string[] eorderidarr = eorderid.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (var itemeorderid in eorderidarr)
                            {
                                if (string.IsNullOrWhiteSpace(itemeorderid))
                                {
                                    continue;
                                }
                                eorderid = itemeorderid;
                                // The loaded row's EOrderID is overwritten with each ID tried, so
                                // after the loop it holds the ID that matched or the last one
                                // tried.
                                row["EOrderID"] = itemeorderid;
                                DataTable dtRetail = null;
                                if (db != null && conn != null)
                                {
                                    // Single quotes in the ID are doubled so the ID stays inside
                                    // the quoted filter text.
                                    dtRetail = NewDal.Tool.GetTableData(db, conn, trans, "KS2_RetailOrder", "TOP 1 * ", " AND EOrderID = '" + itemeorderid.Replace("'", "''") + "'").Tables[0];
                                }
                                else
                                {
                                    dtRetail = NewDal.Tool.GetTableData("KS2_RetailOrder", "TOP 1 * ", " AND EOrderID = '" + itemeorderid.Replace("'", "''") + "'").Tables[0];
                                }
                                if (dtRetail != null && dtRetail.Rows.Count > 0)
                                {
                                    receiver_name = dtRetail.Rows[0]["ReceiverNameEncrypt"].ToString();
                                    receiver_mobile = dtRetail.Rows[0]["ReceiverMobileEncrypt"].ToString();
                                    receiver_telephone = dtRetail.Rows[0]["ReceiverPhoneEncrypt"].ToString();
                                    receiver_address = dtRetail.Rows[0]["ReceiverAddressEncrypt"].ToString();
                                    if (!string.IsNullOrWhiteSpace(receiver_name) && Torvoza.Kingshop.Api.PDDSafe.ApiEncryptClient.isEncryptData(receiver_name))
                                    {
                                        isAdd = true;
                                        sinfo.receiver_name = receiver_name;
                                    }
                                    if (!string.IsNullOrWhiteSpace(receiver_mobile) && Torvoza.Kingshop.Api.PDDSafe.ApiEncryptClient.isEncryptData(receiver_mobile))
                                    {
                                        isAdd = true;
                                        sinfo.receiver_mobile = receiver_mobile;
                                    }
                                    if (!string.IsNullOrWhiteSpace(receiver_telephone) && Torvoza.Kingshop.Api.PDDSafe.ApiEncryptClient.isEncryptData(receiver_telephone))
                                    {
                                        isAdd = true;
                                        sinfo.receiver_telephone = receiver_telephone;
                                    }
                                    if (!string.IsNullOrWhiteSpace(receiver_address) && Torvoza.Kingshop.Api.PDDSafe.ApiEncryptClient.isEncryptData(receiver_address))
                                    {
                                        isAdd = true;
                                        sinfo.receiver_address = receiver_address;
                                    }
                                    break;
                                }
                            }
                            // The request goes out under the resolved single order ID, not the
                            // comma-separated original.
                            sinfo.eorderid = eorderid;
                            lsGetDecryptReq.Add(sinfo);

                            // The current API log entry is the one whose ID equals
                            // SingleInstanceVariable.ApiGuID. When none exists, one is created and
                            // isCreateApiLogs is set, so the shared list is cleared after the log
                            // is written. The flag is never reset, so later groups in the same
                            // call clear it too.
                            var apiLogs = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                            if (apiLogs == null)
                            {
                                apiLogs = Torvoza.Kingshop.Commons.Common.GetApiLog("");
                                isCreateApiLogs = true;
                            }
                            if (apiLogs != null)
                            {
                                // Each order is added to that log's parameter list.
                                apiLogs.Parameter ??= new List<ApiParameterModel>();
                                // Each queued order is recorded with an empty guid; the guid is
                                // filled in when its batch is sent.
                                apiLogs.Parameter.Add(new ApiParameterModel
                                {
                                    EOrderID = sinfo.eorderid,
                                    KSCustomer_ID = groupOrder.Key,
                                    PlatformID = platformid.ToString(),
                                    RetailOrderID = retailOrderID
                                });
                            }

                            lsNeedDecrptyOrders.Add(eorderid);
                        }
                        // More than 19 queued requests means a full batch of 20, which is sent
                        // before more rows are read.
                        if (lsGetDecryptReq.Count > 19)
                        {
                            //调用解密
                            Guid guid = Guid.NewGuid();
                            var apiLogs = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                            if (apiLogs != null && apiLogs.Parameter != null)
                            {
                                apiLogs.Parameter.ForEach(s => { if (s.guid == Guid.Empty) s.guid = guid; });
                            }
                            List<orderSensitiveInfo> lsGetDecryptRsp = new List<orderSensitiveInfo>();
                            try
                            {
                                // WaybillTypeReport is called with the batch's order IDs before
                                // decryption. If either call throws, the error is logged, the
                                // response stays empty, SetReceiverInfo writes nothing, and those
                                // rows keep their encrypted values.
                                order.WaybillTypeReport(lsNeedDecrptyOrders, 99, sessionkey);
                                lsGetDecryptRsp = order.DecryptValue(lsGetDecryptReq, sessionkey, guid, serviceUrl);
                            }
                            catch (Exception e)
                            {
                                Log.Instance.SaveLog("拼多多解密报错", e);
                            }

                            // The whole group is scanned, but only rows whose RetailOrderID
                            // appears in this batch's response are changed.
                            SetReceiverInfo(groupOrder, lsGetDecryptRsp, "RetailOrderID");
                            // Both lists are cleared together so the next batch reports and
                            // decrypts the same set of orders.
                            lsGetDecryptReq.Clear();
                            lsNeedDecrptyOrders.Clear();
                        }
                    }
                    //调用解密
                    if (lsGetDecryptReq.Count > 0)
                    {
                        // Sends the remaining 1 to 19 requests the same way as a full batch; for
                        // example, 45 queued orders go out as 20, 20 and 5.
                        Guid guid = Guid.NewGuid();
                        var apiLogs = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                        if (apiLogs != null && apiLogs.Parameter != null)
                        {
                            apiLogs.Parameter.ForEach(s => { if (s.guid == Guid.Empty) s.guid = guid; });
                        }
                        List<orderSensitiveInfo> lsGetDecryptRsp = new List<orderSensitiveInfo>();
                        try
                        {
                            order.WaybillTypeReport(lsNeedDecrptyOrders, 99, sessionkey);
                            lsGetDecryptRsp = order.DecryptValue(lsGetDecryptReq, sessionkey, guid, serviceUrl);
                        }
                        catch (Exception e)
                        {
                            Log.Instance.SaveLog("拼多多解密报错", e);
                        }
                        SetReceiverInfo(groupOrder, lsGetDecryptRsp, "RetailOrderID");
                    }
                    // The API log is written once per group, whether or not that group sent
                    // anything.
                    Log.AsynWriteApiLog();
                    if (isCreateApiLogs)
                    {
                        // The shared log list is cleared only when this call created the entry,
                        // leaving entries set up by an outer caller in place.
                        SingleInstanceVariable.ApiLogs?.Clear();
                    }
                }
            }
            // The loaded table is returned, not the caller's, and it carries the decrypted
            // receiver columns.
            return lsData;
        }

        /// <summary>
        /// 设置值到Table
        /// </summary>
        /// <param name="rows"></param>
        /// <param name="lsGetDecryptRsp"></param>
        static void SetReceiverInfo(IGrouping<string, DataRow> groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp, string ColumnName)
        {
            // Each row is matched to the first response whose trimmed orders_no equals the trimmed
            // value of ColumnName; rows with no response are left alone.
            foreach (DataRow rowDtAddress in groupOrder)
            {
                string strEOrderID = rowDtAddress[ColumnName].ToString();
                var find = lsGetDecryptRsp.Find(a => a.orders_no.Trim() == strEOrderID.Trim());
                if (find != null)
                {
                    // Only non-blank values are written, so a field the service returned empty
                    // keeps its stored value.
                    if (!string.IsNullOrWhiteSpace(find.receiver_address))
                    {
                        rowDtAddress["ReceiverAddress"] = find.receiver_address;
                    }
                    if (!string.IsNullOrWhiteSpace(find.receiver_name))
                    {
                        rowDtAddress["ReceiverName"] = find.receiver_name;
                    }
                    if (!string.IsNullOrWhiteSpace(find.receiver_telephone))
                    {
                        rowDtAddress["ReceiverPhone"] = find.receiver_telephone;
                    }
                    if (!string.IsNullOrWhiteSpace(find.receiver_mobile))
                    {
                        rowDtAddress["ReceiverMobile"] = find.receiver_mobile;
                    }
                    // A non-blank KeyWordByText is logged under the order's eorderid as a
                    // decryption failure; fields returned alongside it have already been written.
                    if (!string.IsNullOrWhiteSpace(find.KeyWordByText))
                    {
                        Torvoza.Common.Dal.Log.Instance.SaveLog(find.eorderid + "解密拼多多失败", find.KeyWordByText);
                    }
                }
            }
        }
        #endregion

        #region 加密

        /// <summary>
        /// 加密订单信息
        /// </summary>
        /// <param name="retailOrderData"></param>
        public static void EncryptReceiverInfo(string SessionKey, DataTable retailOrderData)
        {

            // The eight encrypt and index columns are added before the session key is checked, so
            // the caller's table has them even when nothing is encrypted.
            if (!retailOrderData.Columns.Contains("ReceiverNameEncrypt"))
            {
                retailOrderData.Columns.Add("ReceiverNameEncrypt");
            }
            if (!retailOrderData.Columns.Contains("ReceiverNameStringIndex"))
            {
                retailOrderData.Columns.Add("ReceiverNameStringIndex");
            }
            if (!retailOrderData.Columns.Contains("ReceiverMobileStringIndex"))
            {
                retailOrderData.Columns.Add("ReceiverMobileStringIndex");
            }
            if (!retailOrderData.Columns.Contains("ReceiverPhoneEncrypt"))
            {
                retailOrderData.Columns.Add("ReceiverPhoneEncrypt");
            }
            if (!retailOrderData.Columns.Contains("ReceiverMobileEncrypt"))
            {
                retailOrderData.Columns.Add("ReceiverMobileEncrypt");
            }
            if (!retailOrderData.Columns.Contains("ReceiverPhoneStringIndex"))
            {
                retailOrderData.Columns.Add("ReceiverPhoneStringIndex");
            }
            if (!retailOrderData.Columns.Contains("ReceiverAddressEncrypt"))
            {
                retailOrderData.Columns.Add("ReceiverAddressEncrypt");
            }
            if (!retailOrderData.Columns.Contains("ReceiverAddressStringIndex"))
            {
                retailOrderData.Columns.Add("ReceiverAddressStringIndex");
            }
            // Without a session key nothing is sent, and the caller's plaintext is left as it was.
            if (string.IsNullOrWhiteSpace(SessionKey))
            {
                return;
            }
            var order = new OrderDecrypt();
            // Plaintext is cleared only in the copy; the caller's rows change later, and only for
            // fields that came back encrypted.
            DataTable lsData = retailOrderData.Copy();

            List<orderSensitiveInfo> orderList = new List<orderSensitiveInfo>();
            foreach (DataRow row in lsData.Rows)
            {
                orderSensitiveInfo sinfo = new orderSensitiveInfo();
                // orders_no carries RetailOrderID, which SetEnCryptInfo uses to match each
                // response to its row.
                sinfo.orders_no = row["RetailOrderID"].ToString();
                if (lsData.Columns.Contains("ReceiverName"))
                {
                    sinfo.receiver_name = row["ReceiverName"].ToString();
                    if (!string.IsNullOrWhiteSpace(sinfo.receiver_name))
                    {
                        // The plaintext is cleared in the copy once it has been captured in the
                        // request; this cleared value is what gets copied back over the caller's
                        // plaintext at the end.
                        row["ReceiverName"] = null;
                    }
                }
                if (lsData.Columns.Contains("ReceiverMobile"))
                {
                    sinfo.receiver_mobile = row["ReceiverMobile"].ToString();
                    if (!string.IsNullOrWhiteSpace(sinfo.receiver_mobile))
                    {
                        row["ReceiverMobile"] = null;
                    }
                }
                if (lsData.Columns.Contains("ReceiverPhone"))
                {
                    sinfo.receiver_telephone = row["ReceiverPhone"].ToString();
                    if (!string.IsNullOrWhiteSpace(sinfo.receiver_telephone))
                    {
                        row["ReceiverPhone"] = null;
                    }
                }
                if (lsData.Columns.Contains("ReceiverAddress"))
                {
                    sinfo.receiver_address = row["ReceiverAddress"].ToString();
                    if (!string.IsNullOrWhiteSpace(sinfo.receiver_address))
                    {
                        row["ReceiverAddress"] = null;
                    }
                }
                orderList.Add(sinfo);
                // Requests go out in batches of 20; each response is applied to the whole copy by
                // RetailOrderID before the list is reused.
                if (orderList.Count > 19)
                {
                    var lsEncryptRsp = order.EncryptValue(orderList, SessionKey);
                    SetEnCryptInfo(lsData, lsEncryptRsp);
                    orderList.Clear();
                }

            }

            // Sends the last 1 to 19 rows, e.g. 23 rows go out as 20 and then 3.
            if (orderList.Count > 0)
            {
                var lsEncryptRsp = order.EncryptValue(orderList, SessionKey);
                SetEnCryptInfo(lsData, lsEncryptRsp);
            }
            //单号对应值
            foreach (DataRow dr in lsData.Rows)
            {
                // Only the first caller row with the same RetailOrderID is updated, because
                // FirstOrDefault stops at the first match.
                var strRetailOrderID = ConvertService.ConvertToString(dr["RetailOrderID"]);
                DataRow rowRetailOrderData = retailOrderData.AsEnumerable().FirstOrDefault(a => ConvertService.ConvertToString(a["RetailOrderID"]) == strRetailOrderID);
                if (rowRetailOrderData != null)
                {
                    if (retailOrderData.Columns.Contains("ReceiverName"))
                    {
                        // A field is copied back only when the copy has a non-blank encrypted
                        // value. The caller then gets the cleared plaintext, the cipher text and
                        // the index together; otherwise all three of the caller's values are left
                        // unchanged.
                        if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(dr["ReceiverNameEncrypt"])))
                        {
                            rowRetailOrderData["ReceiverName"] = dr["ReceiverName"];
                            rowRetailOrderData["ReceiverNameEncrypt"] = dr["ReceiverNameEncrypt"];
                            rowRetailOrderData["ReceiverNameStringIndex"] = dr["ReceiverNameStringIndex"];
                        }
                    }
                    if (retailOrderData.Columns.Contains("ReceiverMobile"))
                    {
                        if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(dr["ReceiverMobileEncrypt"])))
                        {
                            rowRetailOrderData["ReceiverMobile"] = dr["ReceiverMobile"];
                            rowRetailOrderData["ReceiverMobileEncrypt"] = dr["ReceiverMobileEncrypt"];
                            rowRetailOrderData["ReceiverMobileStringIndex"] = dr["ReceiverMobileStringIndex"];
                        }
                    }
                    if (retailOrderData.Columns.Contains("ReceiverPhone"))
                    {
                        if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(dr["ReceiverPhoneEncrypt"])))
                        {
                            rowRetailOrderData["ReceiverPhone"] = dr["ReceiverPhone"];
                            rowRetailOrderData["ReceiverPhoneEncrypt"] = dr["ReceiverPhoneEncrypt"];
                            rowRetailOrderData["ReceiverPhoneStringIndex"] = dr["ReceiverPhoneStringIndex"];
                        }
                    }
                    if (retailOrderData.Columns.Contains("ReceiverAddress"))
                    {
                        if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(dr["ReceiverAddressEncrypt"])))
                        {
                            rowRetailOrderData["ReceiverAddress"] = dr["ReceiverAddress"];
                            rowRetailOrderData["ReceiverAddressEncrypt"] = dr["ReceiverAddressEncrypt"];
                            rowRetailOrderData["ReceiverAddressStringIndex"] = dr["ReceiverAddressStringIndex"];
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Writes each response's cipher text and its index into the row with the same trimmed
        /// RetailOrderID. A value that fails isEncryptData is not stored, so the encrypted column
        /// keeps whatever it held before.
        /// </summary>
        static void SetEnCryptInfo(DataTable dtOrder, List<orderSensitiveInfo> lsGetDecryptRsp)
        {
            foreach (DataRow rowDtAddress in dtOrder.Rows)
            {
                string strEOrderID = rowDtAddress["RetailOrderID"].ToString();
                var find = lsGetDecryptRsp.Find(a => a.orders_no.Trim() == strEOrderID.Trim());
                if (find != null)
                {
                    if (!string.IsNullOrWhiteSpace(find.receiver_address) && isEncryptData(find.receiver_address))
                    {
                        rowDtAddress["ReceiverAddressEncrypt"] = find.receiver_address;
                        // The index is whatever GetIndexData extracts; it is empty when the cipher
                        // text is in the single-trailing-delimiter form.
                        rowDtAddress["ReceiverAddressStringIndex"] = PDDSafeController.GetIndexData(find.receiver_address, 1);
                    }
                    if (!string.IsNullOrWhiteSpace(find.receiver_name) && isEncryptData(find.receiver_name))
                    {
                        rowDtAddress["ReceiverNameEncrypt"] = find.receiver_name;
                        rowDtAddress["ReceiverNameStringIndex"] = PDDSafeController.GetIndexData(find.receiver_name, 1);
                    }
                    if (!string.IsNullOrWhiteSpace(find.receiver_telephone) && isEncryptData(find.receiver_telephone))
                    {
                        rowDtAddress["ReceiverPhoneEncrypt"] = find.receiver_telephone;
                        rowDtAddress["ReceiverPhoneStringIndex"] = PDDSafeController.GetIndexData(find.receiver_telephone, 0);
                    }
                    if (!string.IsNullOrWhiteSpace(find.receiver_mobile) && isEncryptData(find.receiver_mobile))
                    {
                        rowDtAddress["ReceiverMobileEncrypt"] = find.receiver_mobile;
                        rowDtAddress["ReceiverMobileStringIndex"] = PDDSafeController.GetIndexData(find.receiver_mobile, 0);
                    }
                }
            }
        }
        #endregion

        #region 处理推送WMS
        public static void DoSendWms(DataTable dtRetailOrder)
        {
            // Runs without a shared connection or transaction.
            DoSendWms(dtRetailOrder, null, null);
        }

        public static void DoSendWms(DataTable dtRetailOrder, Database db, DbConnection conn)
        {
            // Same as the full overload, without a transaction.
            DoSendWms(dtRetailOrder, db, conn, null);
        }

        /// <summary>
        /// Builds one warehouse order request per loaded order and sends it through ARKControl.
        /// Each request carries the receiver fields in plaintext where that is available and in
        /// cipher text otherwise, and the index columns are saved after every send.
        /// </summary>
        public static void DoSendWms(DataTable dtRetailOrder, Database db, DbConnection conn, DbTransaction trans)
        {
            SafeRetailOrder safeRetailOrder = new SafeRetailOrder();
            KS2_JDSafe ks2Safe = new KS2_JDSafe();
            // Without SystemCustomerID set, the reason is logged and nothing is sent.
            string customerID = safeRetailOrder.GetOptionsData("SystemCustomerID");
            if (string.IsNullOrWhiteSpace(customerID))
            {
                Log.Instance.SaveLog("PDD推送WMS", "未设置公司编号");
                return;
            }
            DataSet dsorder = new DataSet();
            // "29" is passed to GetSendWmsOrder on both paths; the result must contain the
            // KS2_RetailOrder and KS2_RetailOrderGoods tables used below.
            if (db != null && conn != null)
            {
                dsorder = safeRetailOrder.GetSendWmsOrder(dtRetailOrder, db, conn, trans, "29");
            }
            else
            {
                dsorder = safeRetailOrder.GetSendWmsOrder(dtRetailOrder, "29");
            }

            if (dsorder.Tables["KS2_RetailOrder"] != null && dsorder.Tables["KS2_RetailOrder"].Rows.Count > 0)
            {
                // One ARKControl built from the app credentials is reused for every order in the
                // loop.
                var request = new Torvoza.Kingshop.Api.PDDARK.BaseARKApiParam();
                request.client_id = _pddAppKey;
                request.target_client_id = _pddAppKey;
                request.appSecret = _pddSecrec;
                ARKControl arkcontrol = new ARKControl(request);
                foreach (DataRow row in dsorder.Tables["KS2_RetailOrder"].Rows)
                {

                    var wmsOrder = new WmsOrderSendRequest();
                    WmsOrderSendRequest.Wms_order_send_request wsr = new WmsOrderSendRequest.Wms_order_send_request();
                    wmsOrder.wms_order_send_request = wsr;
                    wsr.warehouse_code = row["Warehouse_No"].ToString();//string 必填
                    // A blank warehouse number gives warehouse_type "1", any other value "2".
                    wsr.warehouse_type = string.IsNullOrWhiteSpace(row["Warehouse_No"].ToString()) ? "1" : "2";
                    wsr.delivery_order_code = row["RetailOrderID"].ToString();//发货单号 string 必填  MainGoods_No
                    var eorderid = row["EOrderID"].ToString();
                    var oldeorderid = row["OldEOrderID"].ToString();
                    // A non-blank OldEOrderID becomes the platform order code sent.
                    if (!string.IsNullOrWhiteSpace(oldeorderid))
                    {
                        eorderid = oldeorderid;
                    }
                    wsr.source_platform_code = "29";//平台端标识 string 必填  4u订单编号
                    wsr.shop_nick = row["SellerNo"].ToString();  //店铺编码 必填
                    wsr.order_time = row["RetailOrderDate"].ToString(); //订单时间  必
                    wsr.pay_time = row["PayTime"].ToString(); //订单时间  必
                    wsr.total_amount = Torvoza.Core.ConvertService.ConvertToInt(row["PaymentAmount"]); //总金额
                    wsr.seller_message = row["SellerRemark"].ToString(); //卖家留言
                    wsr.buyer_message = row["BuyerRemark"].ToString(); //买家留言
                    wsr.receiverInfo = new WmsOrderSendRequest.ReceiverInfo();
                    wsr.receiverInfo.address = new WmsOrderSendRequest.ReceiverAddress();
                    var isDecrypt = false;
                    // Plaintext is sent only when the encrypted column fails isEncryptData and the
                    // plaintext is non-blank; otherwise the encrypted column is sent and isDecrypt
                    // is set. If both are blank, the blank encrypted value is sent and isDecrypt
                    // is still set.
                    String ReceiverName = row["ReceiverNameEncrypt"].ToString();
                    if (!isEncryptData(ReceiverName) && !string.IsNullOrWhiteSpace(row["ReceiverName"].ToString()))
                    {
                        ReceiverName = row["ReceiverName"].ToString();
                    }
                    else
                    {
                        isDecrypt = true;
                    }

                    String ReceiverPhone = row["ReceiverPhoneEncrypt"].ToString();
                    if (!isEncryptData(ReceiverPhone) && !string.IsNullOrWhiteSpace(row["ReceiverPhone"].ToString()))
                    {
                        ReceiverPhone = row["ReceiverPhone"].ToString();
                    }
                    else
                    {
                        isDecrypt = true;
                    }

                    String ReceiverMobile = row["ReceiverMobileEncrypt"].ToString();
                    if (!isEncryptData(ReceiverMobile) && !string.IsNullOrWhiteSpace(row["ReceiverMobile"].ToString()))
                    {
                        ReceiverMobile = row["ReceiverMobile"].ToString();
                    }
                    else
                    {
                        isDecrypt = true;
                    }
                    String ReceiverAddress = row["ReceiverAddressEncrypt"].ToString();
                    if (!isEncryptData(ReceiverAddress) && !string.IsNullOrWhiteSpace(row["ReceiverAddress"].ToString()))
                    {
                        ReceiverAddress = row["ReceiverAddress"].ToString();
                    }
                    else
                    {
                        isDecrypt = true;
                    }
                    // For merged orders, with a comma in the ID, that still send at least one
                    // field in cipher text, each ID is looked up in turn, and the first one with a
                    // row replaces every field that is still cipher text with that row's cipher
                    // text. For "A1,B2" where only B2 has a row, B2 becomes the source order code;
                    // if none has a row, the last non-blank ID is used.
                    if (eorderid.Contains(",") && isDecrypt == true)
                    {
                        string[] eorderidarr = eorderid.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var itemeorderid in eorderidarr)
                        {
                            if (string.IsNullOrWhiteSpace(itemeorderid))
                            {
                                continue;
                            }
                            eorderid = itemeorderid;
                            DataTable dtRetail = null;
                            if (db != null && conn != null)
                            {
                                dtRetail = NewDal.Tool.GetTableData(db, conn, trans, "KS2_RetailOrder", "TOP 1 * ", " AND EOrderID = '" + itemeorderid.Replace("'", "''") + "'").Tables[0];
                            }
                            else
                            {
                                dtRetail = NewDal.Tool.GetTableData("KS2_RetailOrder", "TOP 1 * ", " AND EOrderID = '" + itemeorderid.Replace("'", "''") + "'").Tables[0];
                            }
                            if (dtRetail != null && dtRetail.Rows.Count > 0)
                            {
                                var receiver_name = dtRetail.Rows[0]["ReceiverNameEncrypt"].ToString();
                                var receiver_mobile = dtRetail.Rows[0]["ReceiverMobileEncrypt"].ToString();
                                var receiver_telephone = dtRetail.Rows[0]["ReceiverPhoneEncrypt"].ToString();
                                var receiver_address = dtRetail.Rows[0]["ReceiverAddressEncrypt"].ToString();
                                if (isEncryptData(ReceiverName) && isEncryptData(receiver_name))
                                {
                                    ReceiverName = receiver_name;
                                }
                                if (isEncryptData(ReceiverPhone) && isEncryptData(receiver_telephone))
                                {
                                    ReceiverPhone = receiver_telephone;
                                }
                                if (isEncryptData(ReceiverMobile) && isEncryptData(receiver_mobile))
                                {
                                    ReceiverMobile = receiver_mobile;
                                }
                                if (isEncryptData(ReceiverAddress) && isEncryptData(receiver_address))
                                {
                                    ReceiverAddress = receiver_address;
                                }

                                break;
                            }
                        }
                    }

                    // A single ID without commas is sent unchanged; a merged one has already been
                    // narrowed to one ID above.
                    wsr.source_order_code = eorderid;//平台单号 必填

                    wsr.receiverInfo.name = ReceiverName;
                    wsr.receiverInfo.mobile = ReceiverMobile;
                    wsr.receiverInfo.phone = ReceiverPhone;
                    wsr.receiverInfo.address.detail = ReceiverAddress;
                    wsr.receiverInfo.address.province = row["ReceiverState"].ToString();
                    wsr.receiverInfo.address.city = row["ReceiverCity"].ToString();
                    wsr.receiverInfo.address.district = row["ReceiverDistrict"].ToString();
                    wsr.order_line_list = new List<WmsOrderSendRequest.Order_line_list>();
                    // Order lines are taken from the goods table by the same RetailOrderID used as
                    // the delivery order code.
                    DataRow[] orderdetailes = dsorder.Tables["KS2_RetailOrderGoods"].Select("RetailOrderID='" + wsr.delivery_order_code + "'");
                    foreach (DataRow orderdetail in orderdetailes)
                    {
                        WmsOrderSendRequest.Order_line_list ordetail = new WmsOrderSendRequest.Order_line_list();
                        ordetail.discount_amount = orderdetail["DiscountPrice"].ToString();
                        ordetail.item_id = orderdetail["BarCode"].ToString();
                        ordetail.item_quantity = Torvoza.Core.ConvertService.ConvertToInt(orderdetail["Quantity"]);
                        wsr.order_line_list.Add(ordetail);
                    }
                    // The row's SessionKey is sent as the request token and also used for the
                    // WaybillTypeReport call.
                    wsr.token = row["SessionKey"].ToString();
                    wsr.customerId = customerID;
                    OrderDecrypt order = new OrderDecrypt();
                    // The order code is reported through WaybillTypeReport before sending, in the
                    // same way as before decryption.
                    order.WaybillTypeReport(new List<string> { wsr.source_order_code }, 99, wsr.token);
                    string resultResponse = string.Empty;
                    var responseResult = arkcontrol.CallARKBySendWMSOrder(wmsOrder, ref resultResponse);
                    // A missing send_response, or a non-zero error_code or sub_code, counts as
                    // failure; the token is set to null first, so the serialized request in the
                    // log has no session key.
                    if (responseResult.send_response == null || responseResult.send_response.error_code != 0 || responseResult.send_response.sub_code != 0)
                    {
                        wsr.token = null;
                        Log.Instance.SaveLog("PDD推送WMS失败", Torvoza.Json.Converter.SerializeObject(responseResult) + ", SystemCustomerID:" + customerID + "\r\n request:" + Torvoza.Json.Converter.SerializeObject(wmsOrder) + "\r\n resultResponse:" + resultResponse);
                    }
                    // The index values are saved whether the send succeeded or failed; the address
                    // index goes under the key "ReceiverAddressStringIndex", while the other
                    // fields use their plain column names.
                    var mapAddress = new Dictionary<string, string>();
                    mapAddress["RetailOrderID"] = row["RetailOrderID"].ToString();
                    mapAddress["ReceiverName"] = row["ReceiverNameStringIndex"].ToString();
                    mapAddress["ReceiverPhone"] = row["ReceiverPhoneStringIndex"].ToString();
                    mapAddress["ReceiverMobile"] = row["ReceiverMobileStringIndex"].ToString();
                    mapAddress["ReceiverAddressStringIndex"] = row["ReceiverAddressStringIndex"].ToString();
                    safeRetailOrder.SaveSendOrderIndex(mapAddress);
                }
            }
        }



        /// <summary>
        /// 获取订单信息 用于WMS推送单独拼订单信息时
        /// </summary>
        /// <param name="dtRetailOrder"></param>
        /// <returns></returns>
        public static DataTable GetOrderInfo(DataTable dtRetailOrder)
        {
            // Runs without a shared connection or transaction.
            return GetOrderInfo(dtRetailOrder, null, null, null);
        }

        /// <summary>
        /// Fills the receiver columns of the caller's table in place from the order data loaded for
        /// it and returns that same table instance. Nothing changes when no order data comes back,
        /// and the missing columns are not added either.
        /// </summary>
        public static DataTable GetOrderInfo(DataTable dtRetailOrder, Database db, DbConnection conn, DbTransaction trans)
        {
            SafeRetailOrder safeRetailOrder = new SafeRetailOrder();
            DataSet retail_orderData = new DataSet();
            if (db != null && conn != null)
            {
                retail_orderData = safeRetailOrder.GetOrderInfo(dtRetailOrder, db, conn, trans);
            }
            else
            {
                retail_orderData = safeRetailOrder.GetOrderInfo(dtRetailOrder);
            }
            if (retail_orderData != null && retail_orderData.Tables.Count > 0)
            {
                // The four receiver columns are added as strings only when missing, so existing
                // columns keep their types.
                if (!dtRetailOrder.Columns.Contains("ReceiverName"))
                {
                    dtRetailOrder.Columns.Add("ReceiverName", typeof(string));
                }
                if (!dtRetailOrder.Columns.Contains("ReceiverPhone"))
                {
                    dtRetailOrder.Columns.Add("ReceiverPhone", typeof(string));
                }
                if (!dtRetailOrder.Columns.Contains("ReceiverMobile"))
                {
                    dtRetailOrder.Columns.Add("ReceiverMobile", typeof(string));
                }
                if (!dtRetailOrder.Columns.Contains("ReceiverAddress"))
                {
                    dtRetailOrder.Columns.Add("ReceiverAddress", typeof(string));
                }
                // Rows are joined on RetailOrderID as text; each matching pair is copied, so if
                // the source has two rows for one ID, the later row's values overwrite the earlier
                // ones.
                var jois = retail_orderData.Tables[0].AsEnumerable()
                        .Join(dtRetailOrder.AsEnumerable(),
                        inf => inf["RetailOrderID"].ToString(),
                        dro => dro["RetailOrderID"].ToString(),
                        (inf, dro) => new { inf, dro });
                foreach (var joinitem in jois)
                {
                    joinitem.dro["ReceiverName"] = joinitem.inf["ReceiverName"];
                    joinitem.dro["ReceiverPhone"] = joinitem.inf["ReceiverPhone"];
                    joinitem.dro["ReceiverMobile"] = joinitem.inf["ReceiverMobile"];
                    joinitem.dro["ReceiverAddress"] = joinitem.inf["ReceiverAddress"];
                }
            }
            return dtRetailOrder;
        }
        #endregion
    }
}
