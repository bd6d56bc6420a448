/*
 * Decrypts the receiver name, mobile, phone and address of retail orders for one platform and
 * writes the plain values back into DataTables. DecryptDataTableReceiverInfo filters the caller's
 * rows by platform and calls DecryptReceiverInfo. It then copies the receiver columns from the
 * returned rows onto input rows with the same RetailOrderID. DecryptReceiverInfo loads the
 * encrypted fields through SafeRetailOrder and groups them by KSCustomer_ID. It sends per-shop
 * request batches to OrderDecrypt, and SetReceiverInfo writes the answers into the loaded rows.
 * Along the way it appends order parameters to the shared SingleInstanceVariable.ApiLogs entry and
 * writes the log asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Torvoza;
using Torvoza.Kingshop;
using Torvoza.Kingshop.Entity;
using Torvoza.Kingshop.Api.XiaoHongShuSafe;
using Torvoza.Kingshop.NewDal.Safe;
using Torvoza.Core;
using Torvoza.Common;
using Torvoza.Kingshop.Commons;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;

namespace Torvoza.Kingshop.SafeController
{
    public class XiaoHongShuSafeController
    {
        /// <summary>
        /// Used to filter the caller's rows, passed to GetOrderEncryptInfo, compared against each
        /// shop group's PlatformID and written into every log parameter.
        /// </summary>
        private static readonly int PlatformID = 23;

        /// <summary>
        /// Passes null database context, so the work runs on the data layer's own connection rather
        /// than a caller transaction.
        /// </summary>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, bool isSensitive, Dictionary<string, object> para)
        {
            DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, isSensitive, para, null, null, null);
        }

        /// <summary>
        /// Rewrites receiver columns of retailOrderData in place. Only columns that exist in the
        /// input table are touched, and notProcessAddress leaves ReceiverAddress as it was.
        /// </summary>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, bool isSensitive, Dictionary<string, object> para, Database db, DbConnection conn, DbTransaction trans)
        {
            // Without a PlatformID column every row goes to decryption. With the column, a table
            // whose rows all carry other platform values, for example 5 and 7, returns at once.
            if (retailOrderData.Columns.Contains("PlatformID"))
            {
                if (retailOrderData.Select($"PlatformID='{PlatformID}'").Length == 0)
                {
                    return;
                }
            }
            // The returned rows carry decrypted values where SetReceiverInfo found a response;
            // other rows keep whatever GetOrderEncryptInfo loaded.
            var dtEncryptInfo = DecryptReceiverInfo(retailOrderData, isSensitive, para, db, conn, trans);
            if (dtEncryptInfo != null && dtEncryptInfo.Rows.Count > 0)
            {
                foreach (DataRow dr in dtEncryptInfo.Rows)
                {
                    string RetailOrderID = ConvertService.ConvertToString(dr["RetailOrderID"]);
                    // Several input rows can share one RetailOrderID, and each receives the same
                    // values. Values are copied as loaded, whether or not that field was
                    // decrypted.
                    DataRow[] drs = retailOrderData.Select("RetailOrderID" + "='" + RetailOrderID + "'");
                    foreach (DataRow drv in drs)
                    {
                        if (retailOrderData.Columns.Contains("ReceiverName"))
                            drv["ReceiverName"] = dr["ReceiverName"];
                        if (retailOrderData.Columns.Contains("ReceiverMobile"))
                            drv["ReceiverMobile"] = dr["ReceiverMobile"];
                        if (retailOrderData.Columns.Contains("ReceiverPhone"))
                            drv["ReceiverPhone"] = dr["ReceiverPhone"];
                        // The address is the only column that the notProcessAddress flag can hold
                        // back.
                        if (retailOrderData.Columns.Contains("ReceiverAddress") && !notProcessAddress)
                            drv["ReceiverAddress"] = dr["ReceiverAddress"];
                    }
                }
            }
        }

        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, bool isSensitive, Dictionary<string, object> para)
        {
            return DecryptReceiverInfo(retailOrderData, isSensitive, para, null, null, null);
        }

        /// <summary>
        /// Returns the table loaded by GetOrderEncryptInfo, which may be null or empty, with
        /// decrypted receiver fields written into its rows. The caller's db, conn and trans are
        /// used together only when both db and conn are non-null; trans may be null.
        /// </summary>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, bool isSensitive, Dictionary<string, object> para, Database db, DbConnection conn, DbTransaction trans)
        {
            var dal = new SafeRetailOrder();
            // Keys are matched without regard to case; a missing actionType becomes "4" and a
            // missing appUserId becomes "SYSTEM".
            string actionType = (string)para.GetDicValueCaseInsensitive("actionType", "4");
            string appUserID = (string)para.GetDicValueCaseInsensitive("appUserId", "SYSTEM");
            DataTable dt;
            if (db != null && conn != null)
                dt = dal.GetOrderEncryptInfo(PlatformID, retailOrderData, db, conn, trans);
            else
                dt = dal.GetOrderEncryptInfo(PlatformID, retailOrderData);
            // Set only when this call creates the shared API log, so the shared list is cleared at
            // the end only in that case.
            bool hasNewApiLog = false;
            if (dt != null && dt.Rows.Count > 0)
            {
                var retailEnu = dt.AsEnumerable();
                // Each trimmed KSCustomer_ID group is one shop and gets its own OrderDecrypt
                // instance and request list.
                var groupShopIDs = retailEnu.GroupBy(a => ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim());
                foreach (var groupShopOne in groupShopIDs)
                {
                    // Rows with a blank shop id are never sent, so they come back with their
                    // loaded values.
                    if (string.IsNullOrWhiteSpace(groupShopOne.Key))
                    {
                        continue;
                    }
                    // The first row's PlatformID decides for the whole group.
                    int paraPlatformId = ConvertService.ConvertToInt(groupShopOne.First()["PlatformID"]);
                    if (paraPlatformId != PlatformID)
                    {
                        continue;
                    }
                    var orderDecrypt = new OrderDecrypt(groupShopOne.Key);
                    // Requests build up across the group's rows. They are flushed once the list
                    // passes 20 entries and again at the end of the group.
                    List<orderSensitiveInfo> oeSensitiveRequest = new List<orderSensitiveInfo>();
                    foreach (var dr in groupShopOne)
                    {
                        string eorderId = dr["EOrderID"].ToString();
                        string retailOrderId = dr["RetailOrderID"].ToString();
                        string receiverNamesEncrypt = dr["ReceiverNameEncrypt"].ToString();
                        string receiverMobilesEncrypt = dr["ReceiverMobileEncrypt"].ToString();
                        string receiverPhonesEncrypt = dr["ReceiverPhoneEncrypt"].ToString();
                        string receiverAddresssEncrypt = dr["ReceiverAddressEncrypt"].ToString();
                        bool IsManual = ConvertService.ConvertToBool(dr["IsManual"]);
                        // A field joins the request only when it is non-blank, its column exists
                        // in the caller's table and IsEncryptData accepts it. Plain text is left
                        // as is.
                        bool IsEncrypt = false;
                        //明文则不需要解密
                        orderSensitiveInfo orderSensitiveInfo = new orderSensitiveInfo();
                        if (!string.IsNullOrWhiteSpace(receiverNamesEncrypt) && retailOrderData.Columns.Contains("ReceiverName") && IsEncryptData(receiverNamesEncrypt))
                        {
                            IsEncrypt = true;
                            orderSensitiveInfo.ReceiverName = receiverNamesEncrypt;
                        }
                        if (!string.IsNullOrWhiteSpace(receiverMobilesEncrypt) && retailOrderData.Columns.Contains("ReceiverMobile") && IsEncryptData(receiverMobilesEncrypt))
                        {
                            IsEncrypt = true;
                            orderSensitiveInfo.ReceiverMobile = receiverMobilesEncrypt;
                        }
                        if (!string.IsNullOrWhiteSpace(receiverPhonesEncrypt) && retailOrderData.Columns.Contains("ReceiverPhone") && IsEncryptData(receiverPhonesEncrypt))
                        {
                            IsEncrypt = true;
                            orderSensitiveInfo.ReceiverPhone = receiverPhonesEncrypt;
                        }
                        if (!string.IsNullOrWhiteSpace(receiverAddresssEncrypt) && retailOrderData.Columns.Contains("ReceiverAddress") && IsEncryptData(receiverAddresssEncrypt))
                        {
                            IsEncrypt = true;
                            orderSensitiveInfo.ReceiverAddress = receiverAddresssEncrypt;
                        }
                        if (IsEncrypt)
                        {
                            // OrderNo carries the RetailOrderID because SetReceiverInfo matches
                            // responses on the RetailOrderID column.
                            orderSensitiveInfo.OrderNo = retailOrderId;
                            // For OrderType 1 with an OldEOrderID, the first comma-separated entry
                            // replaces EOrderID. For example, "A1,A2" gives "A1".
                            if (CustomConvert.ToInt32(dr["OrderType"], 0) == 1 && !string.IsNullOrEmpty(dr["OldEOrderID"]?.ToString()))
                            {
                                eorderId = dr["OldEOrderID"].ToString().Split(',')[0];
                            }
                            //合单EOrderID取值
                            var lsStrEOrderID = eorderId.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            // A manually edited receiver is decrypted under the RetailOrderID, and
                            // no sub-order lookup is done.
                            if (CustomConvert.ToBool(dr["IsManualUpdateReceiverInfo"], false)) //只解密RetailOrderID
                            {
                                // A row marked IsManualUpdateReceiverInfo is requested under its
                                // RetailOrderID with the fields gathered above. No order lookup or
                                // log parameter is added for it.
                                orderSensitiveInfo.EOrderID = retailOrderId;
                                oeSensitiveRequest.Add(orderSensitiveInfo);
                            }
                            else
                            {
                                // Sub-order ids are tried in turn, and the loop breaks at the
                                // first one that yields a request. A row therefore adds at most
                                // one request here, and none if no id qualifies.
                                foreach (var strEorderOne in lsStrEOrderID)
                                {
                                    if (!string.IsNullOrWhiteSpace(strEorderOne))
                                    {
                                        eorderId = strEorderOne;
                                        // The loaded row's EOrderID ends up holding the last
                                        // sub-order id tried.
                                        dr["EOrderID"] = strEorderOne;
                                        // Single quotes are doubled so the id stays inside the
                                        // quoted SQL literal.
                                        string safeEorderOne = strEorderOne.Replace("'", "''");
                                        DataTable dt_eorderInfos = null;
                                        if (db != null && conn != null)
                                            dt_eorderInfos = Kingshop.NewDal.Tool.GetTableBySql(db, conn, trans, $@"SELECT TOP 1 * FROM KS2_RetailOrder WITH(NOLOCK) WHERE EOrderID = '{safeEorderOne}'").Tables[0];
                                        else
                                            dt_eorderInfos = Kingshop.NewDal.Tool.GetTableBySql($@"SELECT TOP 1 * FROM KS2_RetailOrder WITH(NOLOCK) WHERE EOrderID = '{safeEorderOne}'").Tables[0];

                                        // The looked-up order's encrypted fields replace those
                                        // gathered earlier, but only where non-blank. Unlike the
                                        // first pass, IsEncryptData is not consulted here.
                                        if (dt_eorderInfos != null && dt_eorderInfos.Rows.Count > 0)
                                        {
                                            receiverNamesEncrypt = dt_eorderInfos.Rows[0]["ReceiverNameEncrypt"].ToString();
                                            receiverMobilesEncrypt = dt_eorderInfos.Rows[0]["ReceiverMobileEncrypt"].ToString();
                                            receiverPhonesEncrypt = dt_eorderInfos.Rows[0]["ReceiverPhoneEncrypt"].ToString();
                                            receiverAddresssEncrypt = dt_eorderInfos.Rows[0]["ReceiverAddressEncrypt"].ToString();
                                            string strOldEorderId = dt_eorderInfos.Rows[0]["OldEOrderID"].ToString();

                                            // An OldEOrderID that does not start with O or H,
                                            // ignoring case, becomes the id sent for decryption.
                                            // For example, "123" replaces the id, while "o55" does
                                            // not.
                                            if (!string.IsNullOrEmpty(strOldEorderId) && (!strOldEorderId.ToUpper().StartsWith("O") && !strOldEorderId.ToUpper().StartsWith("H")))
                                            {
                                                eorderId = strOldEorderId;
                                            }

                                            if (!string.IsNullOrWhiteSpace(receiverNamesEncrypt) && retailOrderData.Columns.Contains("ReceiverName"))
                                            {
                                                IsEncrypt = true;
                                                orderSensitiveInfo.ReceiverName = receiverNamesEncrypt;
                                            }
                                            if (!string.IsNullOrWhiteSpace(receiverMobilesEncrypt) && retailOrderData.Columns.Contains("ReceiverMobile"))
                                            {
                                                IsEncrypt = true;
                                                orderSensitiveInfo.ReceiverMobile = receiverMobilesEncrypt;
                                            }
                                            if (!string.IsNullOrWhiteSpace(receiverPhonesEncrypt) && retailOrderData.Columns.Contains("ReceiverPhone"))
                                            {
                                                IsEncrypt = true;
                                                orderSensitiveInfo.ReceiverPhone = receiverPhonesEncrypt;
                                            }
                                            if (!string.IsNullOrWhiteSpace(receiverAddresssEncrypt) && retailOrderData.Columns.Contains("ReceiverAddress"))
                                            {
                                                IsEncrypt = true;
                                                orderSensitiveInfo.ReceiverAddress = receiverAddresssEncrypt;
                                            }

                                            // A request is added only when the chosen id does not
                                            // start with O or H and the row is not IsManual.
                                            // Otherwise the next sub-order id is tried with the
                                            // same request object.
                                            if (!((eorderId.ToUpper().StartsWith("O") || eorderId.ToUpper().StartsWith("H")) || IsManual))
                                            {
                                                orderSensitiveInfo.EOrderID = eorderId;
                                                oeSensitiveRequest.Add(orderSensitiveInfo);
                                                // The shared log entry keyed by ApiGuID is reused
                                                // when present. Only a log created here sets
                                                // hasNewApiLog, so the shared ApiLogs list is
                                                // cleared only when this method added to it. Each
                                                // order is added to Parameter.
                                                var log = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                                                // When no log exists under ApiGuID, one is created
                                                // here and marked for clearing after the call.
                                                if (log == null)
                                                {
                                                    log = Commons.Common.GetApiLog("");
                                                    hasNewApiLog = true;
                                                }
                                                if (log != null)
                                                    (log.Parameter ??= new List<ApiParameterModel>()).Add(new ApiParameterModel() { EOrderID = eorderId, KSCustomer_ID = groupShopOne.Key, PlatformID = PlatformID.ToString(), RetailOrderID = retailOrderId });
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        //采用任务模式，分批处理
                        if (oeSensitiveRequest.Count > 20)
                        {
                            // A new guid per batch is stamped on every log parameter that has no
                            // guid yet. This ties each order's log entry to the batch it was sent
                            // with. For example, the 21st pending request triggers a batch of 21.
                            Guid guid = Guid.NewGuid();
                            var log = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                            if (log != null && log.Parameter != null)
                            {
                                log.Parameter.ForEach(s =>
                                {
                                    if (s.guid == Guid.Empty)
                                    {
                                        s.guid = guid;
                                    }
                                });
                            }
                            var lsGetDecryptRsp = orderDecrypt.DecryptValue(isSensitive, actionType, appUserID, oeSensitiveRequest, guid);
                            // Responses are matched by RetailOrderID against all rows of the shop
                            // group. The list is then emptied so the next batch starts fresh.
                            SetReceiverInfo(groupShopOne, lsGetDecryptRsp, "RetailOrderID");
                            oeSensitiveRequest.Clear();
                        }
                    }
                    // Sends whatever is left when the group ends, which is at most 20 requests.
                    if (oeSensitiveRequest.Count > 0)
                    {
                        Guid guid = Guid.NewGuid();
                        var log = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                        if (log != null && log.Parameter != null)
                        {
                            log.Parameter.ForEach(s =>
                            {
                                if (s.guid == Guid.Empty)
                                {
                                    s.guid = guid;
                                }
                            });
                        }
                        var lsGetDecryptRsp = orderDecrypt.DecryptValue(isSensitive, actionType, appUserID, oeSensitiveRequest, guid);
                        SetReceiverInfo(groupShopOne, lsGetDecryptRsp, "RetailOrderID");
                    }
                }
                // The log is written once, after all shop groups, and before the shared list may
                // be cleared.
                Common.Dal.Log.AsynWriteApiLog();
                if (hasNewApiLog)
                    SingleInstanceVariable.ApiLogs?.Clear();
            }

            return dt;
        }

        /// <summary>
        /// 订单收件信息解密-Encrypt
        /// </summary>
        public static Entity.XiaoHongShu.OrderDetail SingOrderDesensitise(string AppId, string AppSecret, string AccessToken, Entity.XiaoHongShu.OrderDetail orderDetail, Dictionary<string, object> para)
        {
            // Builds the client from app credentials instead of a shop id. It sends one request
            // keyed by package_id as both OrderNo and EOrderID.
            OrderDecrypt orderDecrypt = new OrderDecrypt(AppId, AppSecret, AccessToken);
            List<orderSensitiveInfo> oeSensitiveRequest = new List<orderSensitiveInfo>();
            string strEOrderID = orderDetail.package_id;
            string receiverNamesEncrypt = orderDetail.receiver_name;
            string receiverPhonesEncrypt = orderDetail.receiver_phone;
            string receiverAddresssEncrypt = orderDetail.receiver_address;
            orderSensitiveInfo orderSensitiveInfo = new orderSensitiveInfo();
            //明文则不需要解密
            if (!string.IsNullOrWhiteSpace(receiverNamesEncrypt) && IsEncryptData(receiverNamesEncrypt))
            {
                orderSensitiveInfo.ReceiverName = receiverNamesEncrypt;
            }
            if (!string.IsNullOrWhiteSpace(receiverPhonesEncrypt) && IsEncryptData(receiverPhonesEncrypt))
            {
                orderSensitiveInfo.ReceiverPhone = receiverPhonesEncrypt;
            }
            if (!string.IsNullOrWhiteSpace(receiverAddresssEncrypt) && IsEncryptData(receiverAddresssEncrypt))
            {
                orderSensitiveInfo.ReceiverAddress = receiverAddresssEncrypt;
            }
            // The request is sent even when no field passed IsEncryptData.
            orderSensitiveInfo.OrderNo = strEOrderID;
            orderSensitiveInfo.EOrderID = strEOrderID;
            oeSensitiveRequest.Add(orderSensitiveInfo);

            var lsGetDecryptRsp = orderDecrypt.DecryptValue(true, "", "", oeSensitiveRequest, Guid.NewGuid());
            // The response is found by trimmed OrderNo. The result is a new OrderDetail that holds
            // only the receiver fields that came back non-blank, and it stays empty when no
            // response matches.
            var receiverInfo = lsGetDecryptRsp.Find(a=>a.OrderNo.Trim() == strEOrderID.Trim());
            Entity.XiaoHongShu.OrderDetail eorder = new Entity.XiaoHongShu.OrderDetail();
            if (receiverInfo != null)
            {
                if (!string.IsNullOrWhiteSpace(receiverInfo.ReceiverAddress))
                {
                    eorder.receiver_address = receiverInfo.ReceiverAddress;
                }
                if (!string.IsNullOrWhiteSpace(receiverInfo.ReceiverName))
                {
                    eorder.receiver_name = receiverInfo.ReceiverName;
                }
                if (!string.IsNullOrWhiteSpace(receiverInfo.ReceiverPhone))
                {
                    eorder.receiver_phone = receiverInfo.ReceiverPhone;
                }
            }
            return eorder;
        }

        /// <summary>
        /// Sends a single query through SearchValue on a client built from dtKSCust. Returns the
        /// first result, or an empty orderSensitiveInfo when there are no results or any exception
        /// occurs.
        /// </summary>
        public static orderSensitiveInfo CalculateStringIndex(orderSensitiveInfo queryInfo, DataTable dtKSCust = null)
        {
            try
            {
                OrderDecrypt orderDecrypt = new OrderDecrypt(dtKSCust);
                var result = orderDecrypt.SearchValue(new List<orderSensitiveInfo>() { queryInfo });
                if (result.Count > 0)
                {
                    return result[0];
                }
                return new orderSensitiveInfo();
            }
            catch (Exception)
            {

                return new orderSensitiveInfo();
            }
        }

        /// <summary>
        /// Looks up each row's response by the trimmed value of ColumnName, and the first match
        /// wins. Only non-blank decrypted fields overwrite, so a field that failed keeps its
        /// current value.
        /// </summary>
        private static void SetReceiverInfo(IGrouping<string, DataRow> groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp, string ColumnName)
        {
            foreach (var drOne in groupOrder)
            {
                string strOrderNo = drOne[ColumnName].ToString();
                var fdInfo = lsGetDecryptRsp.Find(a => a.OrderNo.Trim() == strOrderNo.Trim());
                if (fdInfo != null)
                {
                    if (!string.IsNullOrWhiteSpace(fdInfo.ReceiverAddress))
                    {
                        drOne["ReceiverAddress"] = fdInfo.ReceiverAddress;
                    }
                    if (!string.IsNullOrWhiteSpace(fdInfo.ReceiverName))
                    {
                        drOne["ReceiverName"] = fdInfo.ReceiverName;
                    }
                    if (!string.IsNullOrWhiteSpace(fdInfo.ReceiverPhone))
                    {
                        drOne["ReceiverPhone"] = fdInfo.ReceiverPhone;
                    }
                    if (!string.IsNullOrWhiteSpace(fdInfo.ReceiverMobile))
                    {
                        drOne["ReceiverMobile"] = fdInfo.ReceiverMobile;
                    }
                }
            }
        }

        /// <summary>
        /// Delegates the encrypted-or-plain decision to ApiEncryptClient, which both decryption
        /// paths use.
        /// </summary>
        public static bool IsEncryptData(string value)
        {
            return ApiEncryptClient.IsEncryptData(value);
        }

        /// <summary>
        /// Splits on the string's first character and returns the first non-empty segment when
        /// there are at least two. For example, "#abc#def#" gives "abc", while "#abc" yields one
        /// segment and is returned whole. Null and empty input are returned unchanged.
        /// </summary>
        public static string GetIndexData(string encryptCode)
        {
            if (string.IsNullOrEmpty(encryptCode))
                return encryptCode;
            var lsIndex = encryptCode.Split(new char[] { encryptCode[0] }, StringSplitOptions.RemoveEmptyEntries);
            if (lsIndex.Length > 1)
            {
                return lsIndex[0];
            }
            else
                return encryptCode;
        }
    }
}
