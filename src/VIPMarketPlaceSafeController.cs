/*
 * Converts the receiver contact fields of retail orders (name, mobile, phone, address) between
 * plaintext and the platform-35 ciphertext, batching them through an OrderDecrypt client and
 * writing the results back into DataTables. For decryption, DecryptDataTableReceiverInfo calls
 * DecryptReceiverInfo, which loads the stored ciphertext, groups rows by customer, sends batches
 * of up to 100, and has SetReceiverInfo write the plaintext into the loaded rows; the outer method
 * then copies those values onto the caller's rows by RetailOrderID. For encryption,
 * EncryptReceiverInfo works on a copy of the caller's table, has SetEnCryptInfo store ciphertext
 * and string index per row, and copies back only the fields that came back encrypted. Every method
 * is static, holds no shared state and builds its own OrderDecrypt per call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Kingshop.Dal.Safe;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Kingshop.Dal.JDSafe;
using Torvoza.Kingshop.Api.VIPMarketPlaceSafe;
using Torvoza.Kingshop.NewDal;

namespace Torvoza.Kingshop.SafeController {
    /// <summary>
    /// 唯品会MP类
    /// </summary>
    public class VIPMarketPlaceSafeController {
        /// <summary>
        /// 唯品会MP字符索引搜索数据
        /// </summary>
        /// <param name="queryInfo"></param>
        /// <param name="newVIPMarketPlaceAppKey"></param>
        /// <param name="newVIPMarketPlaceAppSecret"></param>
        /// <param name="newVIPMarketPlaceServiceUrl"></param>
        /// <returns></returns>
        public static orderSensitiveInfo CalculateStringIndex(orderSensitiveInfo queryInfo, string newVIPMarketPlaceAppKey = "", string newVIPMarketPlaceAppSecret = "", string newVIPMarketPlaceServiceUrl = "") {
            // The client uses whatever credentials the caller passes; with the defaults it is
            // built from three empty strings.
            OrderDecrypt orderDecrypt = new OrderDecrypt(newVIPMarketPlaceAppKey, newVIPMarketPlaceAppSecret, newVIPMarketPlaceServiceUrl);
            List<orderSensitiveInfo> ls = new List<orderSensitiveInfo>();
            try {
                string sessionKey = string.Empty;
                // Session keys are looked up for platform 35; the loop keeps the first row whose
                // trimmed SessionKey is not blank, so later rows are ignored once one is found.
                DataTable dtEnterpriseKey = new KS2_SafeLog().GetKsCustomerSessionKey(35, null);

                foreach (DataRow row in dtEnterpriseKey.Rows) {
                    sessionKey = ConvertService.ConvertToString(row["SessionKey"]).Trim();
                    if (!string.IsNullOrWhiteSpace(sessionKey)) {
                        break;
                    }
                }

                // Without any usable session key the service is never called and an empty
                // orderSensitiveInfo is returned.
                if (!string.IsNullOrWhiteSpace(sessionKey)) {
                    // The single query is wrapped in a one-item list, and only the first element
                    // of the reply is used below.
                    ls = orderDecrypt.CalculateStringIndex(sessionKey, new List<orderSensitiveInfo>() { queryInfo });
                }
                else {
                    return new orderSensitiveInfo();
                }
            }
            catch (Exception err) {
                // Errors from the key lookup or the service call are logged and swallowed; ls then
                // stays the initial empty list, so the caller gets an empty orderSensitiveInfo
                // rather than an exception.
                Log.Instance.SaveLog("唯品会MP解密报错", err);
            }

            // Only the first result is returned; any further items in the reply are discarded.
            if (ls.Count > 0) {
                return ls[0];
            }
            else {
                return new orderSensitiveInfo();
            }
        }

        /// <summary>
        /// 唯品会MP通过敏感数据获取索引数据
        /// </summary>
        /// <param name="encryptCode"></param>
        /// <returns></returns>
        public static string GetIndexData(string encryptCode) {
            //唯品会MP的enc_v2方式
            return ApiEncryptClient.GetIndexData(encryptCode);

        }

        /// <summary>
        /// 判断是否为唯品会MP加密数据
        /// </summary>
        /// <param name="encryptCode"></param>
        /// <returns></returns>
        public static bool isEncryptData(string encryptCode) {
            //唯品会MP的enc_v2方式
            return ApiEncryptClient.isEncryptData(encryptCode);
        }

        /// <summary>
        /// 快速解密物流订单数据
        /// </summary>
        /// <param name="retailOrderData"></param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData) {
            // Decrypts the address too and passes no database objects, so DecryptReceiverInfo
            // takes its own-connection query path.
            DecryptDataTableReceiverInfo(retailOrderData, false, null, null, null);
        }

        /// <summary>
        /// 解密物流订单数据
        /// </summary>
        /// <param name="retailOrderData"></param>
        /// <param name="notProcessAddress"></param>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, Database db, DbConnection conn, DbTransaction trans) {
            // dt is the loaded order table with any decrypted values already written into its
            // receiver columns by SetReceiverInfo.
            DataTable dt = DecryptReceiverInfo(retailOrderData, db, conn, trans);

            // A null or empty result leaves the caller's table unchanged.
            if (dt != null && dt.Rows.Count > 0) {
                foreach (DataRow dr in dt.Rows) {
                    string retailOrderId = ConvertService.ConvertToString(dr["RetailOrderID"]);

                    // Every caller row sharing the RetailOrderID receives the same values from
                    // this loaded row.
                    DataRow[] drOrders = retailOrderData.Select("RetailOrderID='" + retailOrderId + "'");
                    foreach (DataRow order in drOrders) {
                        // Each field is copied only when the caller's table has that column, and
                        // the address is skipped when notProcessAddress is true. Values are copied
                        // whether or not decryption succeeded, so a skipped row carries whatever
                        // the loaded table held in that column.
                        if (retailOrderData.Columns.Contains("ReceiverName")) {
                            order["ReceiverName"] = dr["ReceiverName"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverMobile")) {
                            order["ReceiverMobile"] = dr["ReceiverMobile"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverPhone")) {
                            order["ReceiverPhone"] = dr["ReceiverPhone"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverAddress") && !notProcessAddress) {
                            order["ReceiverAddress"] = dr["ReceiverAddress"];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 解密物流订单数据
        /// </summary>
        /// <param name="retailOrderData"></param>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <returns></returns>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, Database db, DbConnection conn, DbTransaction trans) {
            // The caller's connection and transaction are used only when both db and conn are
            // non-null; trans itself may be null on that path.
            KS2_JDSafe jdFacade = new KS2_JDSafe();
            DataTable dt = new DataTable();
            if (db != null && conn != null) {
                dt = jdFacade.GetOrderEncryptInfoVIPMP(retailOrderData, db, conn, trans);
            }
            else {
                dt = jdFacade.GetOrderEncryptInfoVIPMP(retailOrderData);
            }
            // A null or empty load is returned as is without calling the service.
            if (dt != null && dt.Rows.Count > 0) {
                //一个客户会关联多个店铺，我们需要按店铺进行解密
                var q = dt.AsEnumerable();
                // Rows are grouped by trimmed KSCustomer_ID because each group is decrypted with
                // its own session key.
                var orderGroups = q.GroupBy(a => ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim());

                // App key, secret and service URL come from the first row of the whole table and
                // are shared by every group, unlike the session key, which is read per group.
                var strAppKey = dt.Rows[0]["KS2_VIPMarketPlaceAppKey"].ToString();
                var strAppSecret = dt.Rows[0]["KS2_VIPMarketPlaceAppSecret"].ToString();
                var strServiceUrl = dt.Rows[0]["KS2_VIPMarketPlaceServiceUrl"].ToString();

                OrderDecrypt orderDecrypt = new OrderDecrypt(strAppKey, strAppSecret, strServiceUrl);

                foreach (var order in orderGroups) {
                    // Rows with a blank customer id are never decrypted.
                    if (string.IsNullOrWhiteSpace(order.Key)) {
                        continue;
                    }
                    // Session key and PlatformID are read from the first row of the group; a blank
                    // key or a platform other than 35 skips the whole group.
                    string sessionKey = ConvertService.ConvertToString(order.First()["SessionKey"]);
                    if (string.IsNullOrWhiteSpace(sessionKey)) {
                        continue;
                    }
                    int platformID = ConvertService.ConvertToInt(order.First()["PlatformID"]);
                    if (platformID != 35) {
                        continue;
                    }
                    List<orderSensitiveInfo> requestList = new List<orderSensitiveInfo>();
                    foreach (DataRow row in order) {
                        string strEOrderID = ConvertService.ConvertToString(row["EOrderID"]);
                        string strOldEOrderID = ConvertService.ConvertToString(row["OldEOrderID"]);
                        bool IsManual = ConvertService.ConvertToBool(row["IsManual"]);
                        // A non-blank OldEOrderID replaces EOrderID as the order number used
                        // below.
                        if (!string.IsNullOrWhiteSpace(strOldEOrderID)) {
                            strEOrderID = strOldEOrderID;
                        }

                        // Rows with no order number, an order number starting with O or H in
                        // either case, or the IsManual flag are left out of the request.
                        if ((string.IsNullOrWhiteSpace(strEOrderID) || strEOrderID.ToUpper().StartsWith("O")
                            || strEOrderID.ToUpper().StartsWith("H")) || IsManual) {
                            continue;
                        }

                        string retailOrderId = row["RetailOrderID"].ToString();
                        orderSensitiveInfo orderSensitive = new orderSensitiveInfo();
                        string ReceiverName = row["ReceiverNameEncrypt"].ToString();
                        string ReceiverMobile = row["ReceiverMobileEncrypt"].ToString();
                        string ReceiverPhone = row["ReceiverPhoneEncrypt"].ToString();
                        string ReceiverAddress = row["ReceiverAddressEncrypt"].ToString();
                        bool hasData = false;
                        // A field is sent only when it is non-blank, isEncryptData recognises it
                        // as ciphertext, and the caller's table has the matching plaintext column;
                        // hasData records that at least one field qualified.
                        if (!string.IsNullOrWhiteSpace(ReceiverName) && isEncryptData(ReceiverName)) {
                            if (retailOrderData.Columns.Contains("ReceiverName")) {
                                hasData = true;
                                orderSensitive.receiver_name = ReceiverName;
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(ReceiverMobile) && isEncryptData(ReceiverMobile)) {
                            if (retailOrderData.Columns.Contains("ReceiverMobile")) {
                                hasData = true;
                                orderSensitive.receiver_mobile = ReceiverMobile;
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(ReceiverPhone) && isEncryptData(ReceiverPhone)) {
                            if (retailOrderData.Columns.Contains("ReceiverPhone")) {
                                hasData = true;
                                orderSensitive.receiver_telephone = ReceiverPhone;
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(ReceiverAddress) && isEncryptData(ReceiverAddress)) {
                            if (retailOrderData.Columns.Contains("ReceiverAddress")) {
                                hasData = true;
                                orderSensitive.receiver_address = ReceiverAddress;
                            }
                        }

                        // Only rows with at least one qualifying field are requested; orders_no
                        // carries the RetailOrderID that SetReceiverInfo later matches replies
                        // against.
                        if (hasData) {
                            orderSensitive.orders_no = retailOrderId;
                            // The order number may hold several ids separated by commas. Each
                            // non-blank id is written into the row's EOrderID and looked up in
                            // KS2_RetailOrder; the first id found supplies its ciphertext and ends
                            // the loop. For "A,B" where only B exists, B's values are used; where
                            // neither exists, strEOrderID and EOrderID end as B.
                            string[] orders = strEOrderID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string orderID in orders) {
                                if (!string.IsNullOrWhiteSpace(orderID)) {
                                    strEOrderID = orderID;
                                    row["EOrderID"] = orderID;
                                    DataTable dataOrder = null;
                                    if (db != null && conn != null) {
                                        // The id is embedded as an SQL literal with single quotes
                                        // doubled, and TOP 1 keeps only the first matching order.
                                        dataOrder = Tool.GetTableData(db, conn, trans, "KS2_RetailOrder", "TOP 1 * ",
                                            " AND EOrderID = '" + orderID.Replace("'", "''") + "'").Tables[0];
                                    }
                                    else {
                                        dataOrder = Tool.GetTableData("KS2_RetailOrder", "TOP 1 * ",
                                            " AND EOrderID = '" + orderID.Replace("'", "''") + "'").Tables[0];
                                    }

                                    if (dataOrder != null && dataOrder.Rows.Count > 0) {
                                        // The four values are reread from the looked-up order and
                                        // overwrite the request only where they are recognised as
                                        // ciphertext; this pass does not check the caller's
                                        // columns, so fields kept from the first pass stay unless
                                        // replaced.
                                        ReceiverName = dataOrder.Rows[0]["ReceiverNameEncrypt"].ToString();
                                        ReceiverMobile = dataOrder.Rows[0]["ReceiverMobileEncrypt"].ToString();
                                        ReceiverPhone = dataOrder.Rows[0]["ReceiverPhoneEncrypt"].ToString();
                                        ReceiverAddress = dataOrder.Rows[0]["ReceiverAddressEncrypt"].ToString();

                                        if (!string.IsNullOrWhiteSpace(ReceiverName) && isEncryptData(ReceiverName)) {
                                            hasData = true;
                                            orderSensitive.receiver_name = ReceiverName;
                                        }
                                        if (!string.IsNullOrWhiteSpace(ReceiverMobile) && isEncryptData(ReceiverMobile)) {
                                            hasData = true;
                                            orderSensitive.receiver_mobile = ReceiverMobile;
                                        }
                                        if (!string.IsNullOrWhiteSpace(ReceiverPhone) && isEncryptData(ReceiverPhone)) {
                                            hasData = true;
                                            orderSensitive.receiver_telephone = ReceiverPhone;
                                        }
                                        if (!string.IsNullOrWhiteSpace(ReceiverAddress) && isEncryptData(ReceiverAddress)) {
                                            hasData = true;
                                            orderSensitive.receiver_address = ReceiverAddress;
                                        }
                                        // Stops at the first id that has a stored order, so later
                                        // ids in the list are not consulted.
                                        break;
                                    }
                                }
                            }
                            // eorderid is only used to label the failure log written in
                            // SetReceiverInfo.
                            orderSensitive.eorderid = strEOrderID;

                            requestList.Add(orderSensitive);
                        }

                        //解密
                        if (requestList.Count > 99) {
                            List<orderSensitiveInfo> lsGetDecryptRsp = new List<orderSensitiveInfo>();
                            try {
                                // A failed call leaves the reply empty, so SetReceiverInfo matches
                                // nothing and the batch's rows keep their loaded values.
                                lsGetDecryptRsp = orderDecrypt.DecryptValue(sessionKey, requestList);
                            }
                            catch (Exception err) {
                                Log.Instance.SaveLog("唯品会MP解密报错", err);
                            }
                            //根据物流ID进行赋值
                            SetReceiverInfo(order, lsGetDecryptRsp, "RetailOrderID");
                            // Clearing keeps already-sent rows out of the next batch.
                            requestList.Clear();
                        }
                    }

                    //解密
                    if (requestList.Count > 0) {
                        List<orderSensitiveInfo> lsGetDecryptRsp = new List<orderSensitiveInfo>();
                        try {
                            lsGetDecryptRsp = orderDecrypt.DecryptValue(sessionKey, requestList);
                        }
                        catch (Exception err) {
                            Log.Instance.SaveLog("唯品会MP解密报错", err);
                        }
                        //根据物流ID进行赋值
                        SetReceiverInfo(order, lsGetDecryptRsp, "RetailOrderID");
                    }
                }
            }

            // The returned table holds plaintext only for rows whose group and reply succeeded;
            // other rows keep what the load returned.
            return dt;
        }

        /// <summary>
        /// 解密结果赋值
        /// </summary>
        /// <param name="groupOrder"></param>
        /// <param name="lsGetDecryptRsp"></param>
        /// <param name="ColumnName"></param>
        private static void SetReceiverInfo(IGrouping<string, DataRow> groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp, string ColumnName) {
            // Each row is matched to the first reply item whose trimmed orders_no equals the
            // trimmed value of the named column, RetailOrderID in both callers.
            foreach (DataRow row in groupOrder) {
                string strEOrderID = row[ColumnName].ToString();
                orderSensitiveInfo newinfo = lsGetDecryptRsp.Find(a => a.orders_no.Trim() == strEOrderID.Trim());
                // Rows with no matching reply item are left untouched.
                if (newinfo != null) {
                    // Only non-blank decrypted fields overwrite the row, so a field the service
                    // returned empty keeps its previous value.
                    if (!string.IsNullOrWhiteSpace(newinfo.receiver_address)) {
                        row["ReceiverAddress"] = newinfo.receiver_address;
                    }
                    if (!string.IsNullOrWhiteSpace(newinfo.receiver_name)) {
                        row["ReceiverName"] = newinfo.receiver_name;
                    }
                    if (!string.IsNullOrWhiteSpace(newinfo.receiver_telephone)) {
                        row["ReceiverPhone"] = newinfo.receiver_telephone;
                    }
                    if (!string.IsNullOrWhiteSpace(newinfo.receiver_mobile)) {
                        row["ReceiverMobile"] = newinfo.receiver_mobile;
                    }
                    // A non-blank KeyWordByText is logged as a failure under the item's eorderid,
                    // and any non-blank fields from the same item are still written.
                    if (!string.IsNullOrWhiteSpace(newinfo.KeyWordByText)) {
                        Log.Instance.SaveLog(newinfo.eorderid + "解密唯品会MP失败", newinfo.KeyWordByText);
                    }
                }
            }
        }

        /// <summary>
        /// 加密订单信息
        /// </summary>
        /// <param name="SessionKey"></param>
        /// <param name="retailOrderData"></param>
        public static void EncryptReceiverInfo(string SessionKey, DataTable retailOrderData) {
            // All eight cipher and index columns are added to the caller's table before any other
            // check, so they exist afterwards even when no encryption takes place; columns added
            // by name alone hold strings.
            if (!retailOrderData.Columns.Contains("ReceiverNameEncrypt")) {
                retailOrderData.Columns.Add("ReceiverNameEncrypt");
            }
            if (!retailOrderData.Columns.Contains("ReceiverNameStringIndex")) {
                retailOrderData.Columns.Add("ReceiverNameStringIndex");
            }
            if (!retailOrderData.Columns.Contains("ReceiverMobileStringIndex")) {
                retailOrderData.Columns.Add("ReceiverMobileStringIndex");
            }
            if (!retailOrderData.Columns.Contains("ReceiverPhoneEncrypt")) {
                retailOrderData.Columns.Add("ReceiverPhoneEncrypt");
            }
            if (!retailOrderData.Columns.Contains("ReceiverMobileEncrypt")) {
                retailOrderData.Columns.Add("ReceiverMobileEncrypt");
            }
            if (!retailOrderData.Columns.Contains("ReceiverPhoneStringIndex")) {
                retailOrderData.Columns.Add("ReceiverPhoneStringIndex");
            }
            if (!retailOrderData.Columns.Contains("ReceiverAddressEncrypt")) {
                retailOrderData.Columns.Add("ReceiverAddressEncrypt");
            }
            if (!retailOrderData.Columns.Contains("ReceiverAddressStringIndex")) {
                retailOrderData.Columns.Add("ReceiverAddressStringIndex");
            }

            // With a blank session key the method ends here, leaving every plaintext value in
            // place.
            if (string.IsNullOrWhiteSpace(SessionKey)) {
                return;
            }
            // Encryption uses a client built with empty credentials and relies on the session key
            // alone.
            OrderDecrypt orderDecrypt = new OrderDecrypt("", "", "");

            // Work is done on a copy, which already includes the added columns, so the caller's
            // rows change only in the write-back loop at the end.
            DataTable dtOrder = retailOrderData.Copy();
            List<orderSensitiveInfo> requestList = new List<orderSensitiveInfo>();
            // Every row is queued, even one with none of the receiver columns, in which case only
            // orders_no is set.
            foreach (DataRow row in dtOrder.Rows) {
                orderSensitiveInfo orderSensitive = new orderSensitiveInfo();
                orderSensitive.orders_no = row["RetailOrderID"].ToString();
                if (dtOrder.Columns.Contains("ReceiverName")) {
                    orderSensitive.receiver_name = row["ReceiverName"].ToString();
                    if (!string.IsNullOrWhiteSpace(orderSensitive.receiver_name)) {
                        // In the copy each non-blank plaintext is cleared once queued; the cleared
                        // value reaches the caller only for fields that come back encrypted.
                        row["ReceiverName"] = null;
                    }
                }
                if (dtOrder.Columns.Contains("ReceiverMobile")) {
                    orderSensitive.receiver_mobile = row["ReceiverMobile"].ToString();
                    if (!string.IsNullOrWhiteSpace(orderSensitive.receiver_mobile)) {
                        row["ReceiverMobile"] = null;
                    }
                }
                if (dtOrder.Columns.Contains("ReceiverPhone")) {
                    orderSensitive.receiver_telephone = row["ReceiverPhone"].ToString();
                    if (!string.IsNullOrWhiteSpace(orderSensitive.receiver_telephone)) {
                        row["ReceiverPhone"] = null;
                    }
                }
                if (dtOrder.Columns.Contains("ReceiverAddress")) {
                    orderSensitive.receiver_address = row["ReceiverAddress"].ToString();
                    if (!string.IsNullOrWhiteSpace(orderSensitive.receiver_address)) {
                        row["ReceiverAddress"] = null;
                    }
                }

                requestList.Add(orderSensitive);

                //加密
                if (requestList.Count > 99) {
                    List<orderSensitiveInfo> lsGetDecryptRsp = new List<orderSensitiveInfo>();
                    try {
                        // A failed call leaves the reply empty, so SetEnCryptInfo writes nothing
                        // for this batch and those fields keep their plaintext in the caller's
                        // table.
                        lsGetDecryptRsp = orderDecrypt.EncryptValue(SessionKey, requestList);
                    }
                    catch (Exception err) {
                        Log.Instance.SaveLog("唯品会MP加密报错", err);
                    }
                    //根据物流ID进行赋值
                    SetEnCryptInfo(dtOrder, lsGetDecryptRsp);
                    // Clearing keeps already-sent rows out of the next batch.
                    requestList.Clear();
                }
            }

            //加密
            if (requestList.Count > 0) {
                List<orderSensitiveInfo> lsGetDecryptRsp = new List<orderSensitiveInfo>();
                try {
                    lsGetDecryptRsp = orderDecrypt.EncryptValue(SessionKey, requestList);
                }
                catch (Exception err) {
                    Log.Instance.SaveLog("唯品会MP加密报错", err);
                }
                //根据物流ID进行赋值
                SetEnCryptInfo(dtOrder, lsGetDecryptRsp);
            }

            //更新外部数据
            foreach (DataRow row in dtOrder.Rows) {
                string strRetailOrderID = ConvertService.ConvertToString(row["RetailOrderID"]);
                // FirstOrDefault updates only the first caller row with a given RetailOrderID; a
                // copied row with the same id updates that same row again.
                var occ = retailOrderData.AsEnumerable().FirstOrDefault(a => ConvertService.ConvertToString(a["RetailOrderID"]) == strRetailOrderID);
                if (occ != null) {
                    if (retailOrderData.Columns.Contains("ReceiverName")) {
                        // A field is written back only when its cipher column in the copy is
                        // non-blank, and then the cleared plaintext, the ciphertext and the string
                        // index move together, so a caller row never ends with ciphertext for a
                        // field whose plaintext was left in place.
                        if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(row["ReceiverNameEncrypt"]))) {
                            occ["ReceiverName"] = row["ReceiverName"];
                            occ["ReceiverNameEncrypt"] = row["ReceiverNameEncrypt"];
                            occ["ReceiverNameStringIndex"] = row["ReceiverNameStringIndex"];
                        }
                    }
                    if (retailOrderData.Columns.Contains("ReceiverMobile")) {
                        if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(row["ReceiverMobileEncrypt"]))) {
                            occ["ReceiverMobile"] = row["ReceiverMobile"];
                            occ["ReceiverMobileEncrypt"] = row["ReceiverMobileEncrypt"];
                            occ["ReceiverMobileStringIndex"] = row["ReceiverMobileStringIndex"];
                        }
                    }
                    if (retailOrderData.Columns.Contains("ReceiverPhone")) {
                        if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(row["ReceiverPhoneEncrypt"]))) {
                            occ["ReceiverPhone"] = row["ReceiverPhone"];
                            occ["ReceiverPhoneEncrypt"] = row["ReceiverPhoneEncrypt"];
                            occ["ReceiverPhoneStringIndex"] = row["ReceiverPhoneStringIndex"];
                        }
                    }
                    if (retailOrderData.Columns.Contains("ReceiverAddress")) {
                        if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(row["ReceiverAddressEncrypt"]))) {
                            occ["ReceiverAddress"] = row["ReceiverAddress"];
                            occ["ReceiverAddressEncrypt"] = row["ReceiverAddressEncrypt"];
                            occ["ReceiverAddressStringIndex"] = row["ReceiverAddressStringIndex"];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 结果赋值
        /// </summary>
        /// <param name="dtOrder"></param>
        /// <param name="lsGetDecryptRsp"></param>
        private static void SetEnCryptInfo(DataTable dtOrder, List<orderSensitiveInfo> lsGetDecryptRsp) {
            // Each row is matched to the first reply item whose trimmed orders_no equals its
            // trimmed RetailOrderID.
            foreach (DataRow row in dtOrder.Rows) {
                string strEOrderID = row["RetailOrderID"].ToString();
                orderSensitiveInfo newinfo = lsGetDecryptRsp.Find(a => a.orders_no.Trim() == strEOrderID.Trim());
                if (newinfo != null) {
                    // A returned value is stored only if it is non-blank and isEncryptData accepts
                    // it as ciphertext; otherwise the cipher and index columns keep what the row
                    // already had. The string index is computed locally from the ciphertext with
                    // ApiEncryptClient.GetIndexData, not taken from the reply.
                    if (!string.IsNullOrWhiteSpace(newinfo.receiver_address) && isEncryptData(newinfo.receiver_address)) {
                        row["ReceiverAddressEncrypt"] = newinfo.receiver_address;
                        row["ReceiverAddressStringIndex"] = ApiEncryptClient.GetIndexData(newinfo.receiver_address);
                    }
                    if (!string.IsNullOrWhiteSpace(newinfo.receiver_name) && isEncryptData(newinfo.receiver_name)) {
                        row["ReceiverNameEncrypt"] = newinfo.receiver_name;
                        row["ReceiverNameStringIndex"] = ApiEncryptClient.GetIndexData(newinfo.receiver_name);
                    }
                    if (!string.IsNullOrWhiteSpace(newinfo.receiver_telephone) && isEncryptData(newinfo.receiver_telephone)) {
                        row["ReceiverPhoneEncrypt"] = newinfo.receiver_telephone;
                        row["ReceiverPhoneStringIndex"] = ApiEncryptClient.GetIndexData(newinfo.receiver_telephone);
                    }
                    if (!string.IsNullOrWhiteSpace(newinfo.receiver_mobile) && isEncryptData(newinfo.receiver_mobile)) {
                        row["ReceiverMobileEncrypt"] = newinfo.receiver_mobile;
                        row["ReceiverMobileStringIndex"] = ApiEncryptClient.GetIndexData(newinfo.receiver_mobile);
                    }
                }
            }
        }
    }
}
