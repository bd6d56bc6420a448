/*
 * Decrypts and encrypts the receiver name, mobile, phone and address of order rows for the one
 * platform held in PlatformID, calling OrderDecrypt once per KSCustomer_ID group in batches of at
 * most ten orders. On the decrypt path, the DecryptDataTableReceiverInfo and DecryptReceiverInfo
 * overloads all funnel into their longest forms. DecryptReceiverInfo loads the ciphertext rows,
 * resolves the platform order number from parent orders in KS2_RetailOrder and sends the batches.
 * SetReceiverInfo writes the plaintext into those rows, which are then copied onto the caller's
 * rows by RetailOrderID. On the encrypt path, EncryptReceiverInfo sends a copy of the input to
 * EncryptValue, and SetEnCryptInfo stores each ciphertext with the index piece cut out by
 * GetIndexData. Decryption also adds request entries to the shared SingleInstanceVariable.ApiLogs,
 * stamps each batch's entries with a Guid, and writes the log once at the end.
 */
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Json;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Api.CentralSafe;
using Torvoza.Kingshop.Dal.Safe;
using Torvoza.Kingshop.Entity;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Torvoza.Kingshop.NewDal;
using Torvoza.Kingshop.NewDal.Safe;
using Torvoza.Kingshop.Api;

namespace Torvoza.Kingshop.SafeController
{
    /// <summary>
    /// 小电货源相关功能了类
    /// </summary>
    public class XiaoDianSafeController
    {
        /// <summary>
        /// 小电货源
        /// </summary>
        private static readonly int PlatformID = 36;

        /// <summary>
        /// 初始化收件人信息专用表
        /// </summary>
        /// <returns></returns>
        public static DataTable GetEmptyDataTableForReceiverInfo()
        {
            // Columns.Add with only a name creates string-typed columns, so the table holds
            // RetailOrderID plus the four receiver fields as plain text.
            DataTable dtInfo = new DataTable();
            dtInfo.Columns.Add("RetailOrderID");
            dtInfo.Columns.Add("ReceiverMobile");
            dtInfo.Columns.Add("ReceiverName");
            dtInfo.Columns.Add("ReceiverPhone");
            dtInfo.Columns.Add("ReceiverAddress");
            return dtInfo;
        }


        /// <summary>
        /// DataTable对象中收件人敏感信息解密处理
        /// 如果指定那么就会使用外部指定使用的数据库连接
        /// </summary>
        /// <param name="retailOrderData">销售订单数据</param>
        /// <param name="notProcessAddress">不加密收货地址信息</param>
        /// <param name="isSensitive">是否仅查重</param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress = false, bool isSensitive = false)
        {
            // Passes null for db, conn and trans, so every query further down goes through the
            // default connection rather than a caller's transaction.
            DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, isSensitive, null, null, null);
        }

        /// <summary>
        /// DataTable对象中收件人敏感信息解密处理
        /// 如果指定那么就会使用外部指定使用的数据库连接
        /// </summary>
        /// <param name="retailOrderData">销售订单数据</param>
        /// <param name="notProcessAddress">不加密收货地址信息</param>
        /// <param name="isSensitive">是否仅查重</param>
        /// <param name="db">临时指定的数据库连接</param>
        /// <param name="conn">外部连接对象</param>
        /// <param name="trans">外部事务信息</param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, bool isSensitive,
            Database db, DbConnection conn, DbTransaction trans)
        {
            // Forwards with no parameter dictionary, keeping the caller's connection and
            // transaction for the encrypted-info load and the parent-order lookups.
            DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, isSensitive, null, db, conn, trans);
        }

        /// <summary>
        /// DataTable对象中收件人敏感信息解密处理
        /// </summary>
        /// <param name="retailOrderData">销售订单数据</param>
        /// <param name="notProcessAddress">不加密收货地址信息</param>
        /// <param name="isSensitive">是否仅查重</param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, bool isSensitive,
            Dictionary<string, object> para)
        {
            // Forwards the parameter dictionary, which carries options such as IsRealDecrypt, with
            // no external connection.
            DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, isSensitive, para, null, null, null);
        }

        /// <summary>
        /// DataTable对象中收件人敏感信息解密处理
        /// </summary>
        /// <param name="retailOrderData">销售订单数据</param>
        /// <param name="notProcessAddress">不加密收货地址信息</param>
        /// <param name="isSensitive">是否仅查重</param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, bool isSensitive,
            Dictionary<string, object> para, Database db, DbConnection conn, DbTransaction trans)
        {
            ////第一步：判断是不是自己订单回传
            if (retailOrderData.Columns.Contains("PlatformID"))
            {
                // The platform check runs only when the caller's table has a PlatformID column,
                // and a table without one goes straight to decryption. When no row has this
                // platform, the method returns before any database or service call.
                DataRow[] drs = retailOrderData.Select("PlatformID='" + PlatformID.ToString() + "'");
                if (drs.Length == 0)
                {
                    ////没有自己相关的订单不用处理
                    return;
                }
            }

            // The returned table is the encrypted-info table, not retailOrderData: SetReceiverInfo
            // has written plaintext into its rows, and those rows are the source for the copy
            // below.
            DataTable decryptTable = DecryptReceiverInfo(retailOrderData, isSensitive, para, db, conn, trans);
            
            // A null or empty result leaves retailOrderData exactly as it was passed in.
            if (decryptTable != null && decryptTable.Rows.Count > 0)
            {
                foreach (DataRow dr in decryptTable.Rows)
                {
                    string retailOrderId = ConvertService.ConvertToString(dr["RetailOrderID"]);
                    // Every caller row sharing the RetailOrderID gets the same values, so an order
                    // spread over several rows is updated on each of them.
                    DataRow[] drArray = retailOrderData.Select("RetailOrderID='" + retailOrderId + "'");
                    foreach (DataRow drItem in drArray)
                    {
                        // Only columns the caller's table has are written. An order that got no
                        // decrypt response keeps the decryptTable value as it was loaded, and that
                        // value is copied as is.
                        if (retailOrderData.Columns.Contains("ReceiverName"))
                        {
                            drItem["ReceiverName"] = dr["ReceiverName"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverMobile"))
                        {
                            drItem["ReceiverMobile"] = dr["ReceiverMobile"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverPhone"))
                        {
                            drItem["ReceiverPhone"] = dr["ReceiverPhone"];
                        }
                        // With notProcessAddress true, the caller's address column keeps its
                        // original content even though the decrypted address may exist in
                        // decryptTable.
                        if (retailOrderData.Columns.Contains("ReceiverAddress") && !notProcessAddress)
                        {
                            drItem["ReceiverAddress"] = dr["ReceiverAddress"];
                        }
                    }
                }
            }
        }

        #region DataTable对象中收件人敏感信息解密处理
        /// <summary>
        /// DataTable对象中收件人敏感信息解密处理
        /// </summary>
        /// <param name="retailOrderData">销售订单数据</param>
        /// <param name="isSensitive">true 查询订单敏感查重</param>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, bool isSensitive = false)
        {
            // Uses no parameter dictionary and the default connection.
            return DecryptReceiverInfo(retailOrderData, isSensitive, null);
        }

        /// <summary>
        /// DataTable对象中收件人敏感信息解密处理
        /// </summary>
        /// <param name="retailOrderData">销售订单数据</param>
        /// <param name="isSensitive">true 查询订单敏感查重</param>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, bool isSensitive, Dictionary<string, object> para)
        {
            // Uses the default connection, because db and conn are null.
            return DecryptReceiverInfo(retailOrderData, isSensitive, para, null, null, null);
        }

        /// <summary>
        /// DataTable对象中收件人敏感信息解密处理
        /// 如果指定那么就会使用外部指定使用的数据库连接
        /// </summary>
        /// <param name="retailOrderData">销售订单数据</param>
        /// <param name="isSensitive">是否仅查重</param>
        /// <param name="db">临时指定的数据库连接</param>
        /// <param name="conn">外部连接对象</param>
        /// <param name="trans">外部事务信息</param>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, bool isSensitive, Dictionary<string, object> para,
            Database db, DbConnection conn, DbTransaction trans)
        {
            SafeRetailOrder safeOrder = new SafeRetailOrder();
            // IsRealDecrypt is read case-insensitively from para, defaulting to "1", and an
            // unparsable value falls back to true. It only controls the decrypt-time report below
            // and does not skip decryption.
            var IsRealDecrypt = CustomConvert.ToBool(para.GetDicValueCaseInsensitive("IsRealDecrypt", "1"), true);
            DataTable dtOrderEncryptInfo = new DataTable();

            // The external path needs both db and conn, while trans may still be null. The same
            // pair check guards every parent-order query below.
            if (db != null && conn != null)
            {
                dtOrderEncryptInfo = safeOrder.GetOrderEncryptInfo(PlatformID, retailOrderData, db, conn, trans);
            }
            else
            {
                dtOrderEncryptInfo = safeOrder.GetOrderEncryptInfo(PlatformID, retailOrderData);
            }
            //true 则删除完后添加， 重新生成token时用
            bool isClearApiLog = false;

            // With no encrypted rows, the method makes no service call and does not write the API
            // log. It returns the table from GetOrderEncryptInfo unchanged.
            if (dtOrderEncryptInfo != null && dtOrderEncryptInfo.Rows.Count > 0)
            {
                OrderDecrypt dataSecurity = new OrderDecrypt();
                //根据消费者ID进行分组
                var groupOrderEncryptInfo = dtOrderEncryptInfo.AsEnumerable()
                           .GroupBy(a => ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim());
                /////只有小电是36分组KSCustomer_ID
                foreach (var groupOrder in groupOrderEncryptInfo)
				{
                    //如果密文为空退出，是sessionkey未按平台分组导致
                    if (string.IsNullOrWhiteSpace(groupOrder.Key))
                    {
                        continue;
                    }
                    // The platform is read from the first row of the group only, so a group whose
                    // first row belongs to another platform is skipped as a whole.
                    if (ConvertService.ConvertToInt(groupOrder.First()["PlatformID"]) != PlatformID)
                    {
                        continue;
                    }
                    List<string> lsOrderNo = new List<string>();
                    // Requests accumulate across the rows of one customer group and are sent
                    // whenever ten are waiting. Whatever is left is sent after the loop.
                    List<orderSensitiveInfo> lsGetDecryptRq = new List<orderSensitiveInfo>();
                    foreach (DataRow dr in groupOrder)
                    {
                        // ToString on a DBNull cell gives an empty string, so a missing ciphertext
                        // reads as blank below.
                        string eorderId = dr["EOrderID"].ToString();
                        string retailOrderId = dr["RetailOrderID"].ToString();
                        string receiverNameEncrypt = dr["ReceiverNameEncrypt"].ToString();
                        string receiverMobileEncrypt = dr["ReceiverMobileEncrypt"].ToString();
                        string receiverPhoneEncrypt = dr["ReceiverPhoneEncrypt"].ToString();
                        string receiverAddressEncrypt = dr["ReceiverAddressEncrypt"].ToString();
                        bool isHavePswd = false;
                        // A field is requested only when its ciphertext is non-blank and the
                        // caller's table shows that column. Decryption is therefore limited to
                        // what the caller will display.
                        orderSensitiveInfo info = new orderSensitiveInfo();
                        if (!string.IsNullOrWhiteSpace(receiverNameEncrypt) && retailOrderData.Columns.Contains("ReceiverName"))
                        {
                            isHavePswd = true;
                            info.ReceiverName = receiverNameEncrypt;
                        }
                        if (!string.IsNullOrWhiteSpace(receiverMobileEncrypt) && retailOrderData.Columns.Contains("ReceiverMobile"))
                        {
                            isHavePswd = true;
                            info.ReceiverMobile = receiverMobileEncrypt;
                        }
                        if (!string.IsNullOrWhiteSpace(receiverPhoneEncrypt) && retailOrderData.Columns.Contains("ReceiverPhone"))
                        {
                            isHavePswd = true;
                            info.ReceiverPhone = receiverPhoneEncrypt;
                        }
                        if (!string.IsNullOrWhiteSpace(receiverAddressEncrypt) && retailOrderData.Columns.Contains("ReceiverAddress"))
                        {
                            isHavePswd = true;
                            info.ReceiverAddress = receiverAddressEncrypt;
                        }
                        // A row with no usable ciphertext for any shown column is never requested,
                        // and its values stay as loaded.
                        if (isHavePswd == true)
                        {
                            // OrderNo carries RetailOrderID, which is the key SetReceiverInfo uses
                            // to match each response back to its row.
                            info.OrderNo = retailOrderId;

                            // 如果是订单补发查询上一笔订单
                            if (CustomConvert.ToInt32(dr["OrderType"], 0) == (int)SendOrderTypeEnum.ReDistribution && !string.IsNullOrEmpty(dr["OldEOrderID"]?.ToString()))
                            {
                                // For a reissue order, the original order number replaces the
                                // row's own EOrderID. "123456" is used whole, while "123,456"
                                // becomes "123".
                                if (Extension.IsMatch(dr["OldEOrderID"].ToString(), "^[0-9]+$"))
                                {
                                    // 子单中原始订单单号单纯是数字，直接使用该单号查询
                                    eorderId = dr["OldEOrderID"].ToString();
                                }
                                else
                                {
                                    // 子单中原始订单单号中为字符串，需要进行拆分处理
                                    eorderId = dr["OldEOrderID"].ToString().Split(',')[0];
                                }
                            }

                            // Empty pieces are dropped, so "111,,222" gives the candidates "111"
                            // and "222", which are tried in order until one resolves.
                            string[] array = eorderId.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            ////查小电父订单信息
                            if (CustomConvert.ToBool(dr["IsManualUpdateReceiverInfo"], false))
                            {
                                info.EOrderID = retailOrderId;
                                lsGetDecryptRq.Add(info);
                            }
                            else
                            {
                                // The loop stops at the first candidate that resolves to an
                                // all-digit order number. If no candidate resolves, this row's
                                // request is never added, even though it has ciphertext.
                                foreach (string item in array)
                                {
                                    if (!string.IsNullOrWhiteSpace(item))
                                    {
                                        eorderId = item;
                                        // The candidate is written back into the encrypted-info
                                        // row, and the XiaoDianRepair check below compares this
                                        // value with array[0] to tell whether this is the first
                                        // candidate.
                                        dr["EOrderID"] = item;
                                        // Single quotes are doubled so the candidate stays inside
                                        // the SQL string literal. TOP 1 takes a single matching
                                        // order.
                                        string sql = "SELECT TOP 1 * FROM KS2_RetailOrder WITH(NOLOCK) WHERE EOrderID = '" + item.Replace("'", "''") + "'";
                                        DataTable dtParent = null;
                                        if (db != null && conn != null)
                                        {
                                            dtParent = Tool.GetTableBySql(db, conn, trans, sql).Tables[0];
                                        }
                                        else
                                        {
                                            dtParent = Tool.GetTableBySql(sql).Tables[0];
                                        }
                                        // When no order has this number, the next candidate is
                                        // tried.
                                        if (dtParent == null || dtParent.Rows.Count <= 0)
                                        {
                                            continue;
                                        }
                                        // 当前查询的父订单为已取消的话接着向上查单
                                        if (ConvertService.ConvertToInt(dtParent.Rows[0]["OrderStatusID"]) == (int)OrderStatusEnum.CANCEL)
                                        {
                                            // A cancelled parent is passed over, so a later
                                            // candidate decides.
                                            continue;
                                        }
                                        // 补发子单首次查询时直接使用当前父订单信息
                                        if (CustomConvert.ToInt32(dr["OrderType"], 0) != (int)SendOrderTypeEnum.XiaoDianRepair || array[0] != dr["EOrderID"].ToString())
                                        {
                                            string oldEOrderID = dtParent.Rows[0]["OldEOrderID"].ToString();
                                            if (!string.IsNullOrEmpty(oldEOrderID) && Extension.IsMatch(oldEOrderID, "^[0-9]+$"))
                                            {
                                                // The older number becomes the EOrderID sent for
                                                // decryption. The ciphertext still comes from the
                                                // parent unless its address is blank, in which case
                                                // the older order's row is loaded instead.
                                                eorderId = oldEOrderID;
                                                if (string.IsNullOrWhiteSpace(dtParent.Rows[0]["ReceiverAddressEncrypt"].ToString()))
                                                {
                                                    // 地址信息为空时进行补偿查询
                                                    if (db != null && conn != null)
                                                    {
                                                        dtParent = Tool.GetTableBySql(db, conn, trans, "SELECT TOP 1 * FROM KS2_RetailOrder WITH(NOLOCK) WHERE EOrderID = '" + eorderId.Replace("'", "''") + "'").Tables[0];
                                                    }
                                                    else
                                                    {
                                                        dtParent = Tool.GetTableBySql("SELECT TOP 1 * FROM KS2_RetailOrder WITH(NOLOCK) WHERE EOrderID = '" + eorderId.Replace("'", "''") + "'").Tables[0];
                                                    }
                                                    // 不存在订单或该订单已取消时跳过
                                                    if (dtParent == null || dtParent.Rows.Count == 0 || ConvertService.ConvertToInt(dtParent.Rows[0]["OrderStatusID"]) == (int)OrderStatusEnum.CANCEL)
                                                    {
                                                        // When the older order is missing or cancelled, this
                                                        // candidate is abandoned, and the loop moves on to
                                                        // the next one.
                                                        continue;
                                                    }
                                                }
                                            }
                                        }

                                        // The resolved order's ciphertext overrides the row's own
                                        // values field by field. A blank field on the resolved
                                        // order leaves the value set earlier from this row in
                                        // info.
                                        receiverNameEncrypt = dtParent.Rows[0]["ReceiverNameEncrypt"].ToString();
                                        receiverMobileEncrypt = dtParent.Rows[0]["ReceiverMobileEncrypt"].ToString();
                                        receiverPhoneEncrypt = dtParent.Rows[0]["ReceiverPhoneEncrypt"].ToString();
                                        receiverAddressEncrypt = dtParent.Rows[0]["ReceiverAddressEncrypt"].ToString();

                                        if (!string.IsNullOrWhiteSpace(receiverNameEncrypt) && retailOrderData.Columns.Contains("ReceiverName"))
                                        {
                                            isHavePswd = true;
                                            info.ReceiverName = receiverNameEncrypt;
                                        }
                                        if (!string.IsNullOrWhiteSpace(receiverMobileEncrypt) && retailOrderData.Columns.Contains("ReceiverMobile"))
                                        {
                                            isHavePswd = true;
                                            info.ReceiverMobile = receiverMobileEncrypt;
                                        }
                                        if (!string.IsNullOrWhiteSpace(receiverPhoneEncrypt) && retailOrderData.Columns.Contains("ReceiverPhone"))
                                        {
                                            isHavePswd = true;
                                            info.ReceiverPhone = receiverPhoneEncrypt;
                                        }
                                        if (!string.IsNullOrWhiteSpace(receiverAddressEncrypt) && retailOrderData.Columns.Contains("ReceiverAddress"))
                                        {
                                            isHavePswd = true;
                                            info.ReceiverAddress = receiverAddressEncrypt;
                                        }
                                        // Only an all-digit number is sent. For a non-digit result
                                        // such as "A12", the loop continues with the next
                                        // candidate, and info keeps the ciphertext it already
                                        // holds.
                                        if (Extension.IsMatch(eorderId, "^[0-9]+$"))
                                        {
                                            ////解密只能用平台订单编号
                                            info.EOrderID = eorderId;
                                            lsGetDecryptRq.Add(info);
                                            // Looks up the current request's log by ApiGuID. If
                                            // none is found, one is made with GetApiLog, and
                                            // isClearApiLog makes sure ApiLogs is cleared after
                                            // the log is written.
                                            ApiLogModel apiLog = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                                            if (apiLog == null)
                                            {
                                                apiLog = Commons.Common.GetApiLog("");
                                                isClearApiLog = true;
                                            }
                                            if (apiLog != null)
                                            {
                                                // Each queued order is appended to Parameter.
                                                apiLog.Parameter ??= new List<ApiParameterModel>();
                                                // The entry starts with an empty guid. The next
                                                // DecryptValue batch stamps it, tying the logged
                                                // order to that call.
                                                apiLog.Parameter.Add(new ApiParameterModel()
                                                {
                                                    EOrderID = eorderId,
                                                    KSCustomer_ID = groupOrder.Key,
                                                    PlatformID = PlatformID.ToString(),
                                                    RetailOrderID = retailOrderId
                                                });
                                            }
                                            // The break keeps a single request per row, even when
                                            // later candidates could also resolve.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        // The count is checked after each row, so every full batch holds exactly
                        // ten requests. The remainder is sent after the loop.
                        if (lsGetDecryptRq.Count > 9)
                        {
                            List<orderSensitiveInfo> lsGetDecryptRsp;
                            if (isSensitive)
                            {
                                // The lookup-only mode calls SensitiveValue and skips the guid
                                // stamping, the report and the IsRealDecrypt check.
                                lsGetDecryptRsp = dataSecurity.SensitiveValue(groupOrder.Key, PlatformID, lsGetDecryptRq);
                            }
                            else
                            {
                                // A new Guid for each batch stamps only the log entries still at
                                // Guid.Empty. Those are the entries added since the previous
                                // batch, and they are passed with the same Guid to DecryptValue.
                                var guid = Guid.NewGuid();
                                //序列号页面展示最近请求参数，能关联上列表。非查重接口用---
                                var apiLog = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                                if (apiLog?.Parameter != null)
                                {
                                    apiLog.Parameter.ForEach(s => {
                                        if (s.guid == Guid.Empty)
                                            s.guid = guid;
                                    });
                                }
                                // The report lists the EOrderIDs of this batch and is sent before
                                // the decrypt call, only when IsRealDecrypt is true. The 5 is
                                // passed through as given.
                                if (IsRealDecrypt)
                                {
                                    //上报地址解密时间
                                    dataSecurity.XiaoDianOrdeReportList(groupOrder.Key, lsGetDecryptRq.Select(x => x.EOrderID).ToList(), 5);
                                }
                                lsGetDecryptRsp = dataSecurity.DecryptValue(groupOrder.Key, PlatformID, lsGetDecryptRq, guid);
                            }
                            // SetReceiverInfo scans the whole group and writes only the rows whose
                            // RetailOrderID appears in this batch's response.
                            SetReceiverInfo(groupOrder, lsGetDecryptRsp, "RetailOrderID");
                            // Clearing the list lets the next row start a fresh batch. The log
                            // entries of this batch keep their Guid.
                            lsGetDecryptRq.Clear();
                        }

                    }
                    // Sends the last partial batch of one to nine requests, in the same way as a
                    // full batch.
                    if (lsGetDecryptRq.Count > 0)
                    {
                        List<orderSensitiveInfo> lsGetDecryptRsp;
                        if (isSensitive)
                        {
                            lsGetDecryptRsp = dataSecurity.SensitiveValue(groupOrder.Key, PlatformID, lsGetDecryptRq);
                        }
                        else
                        {
                            var guid = Guid.NewGuid();
                            //序列号页面展示最近请求参数，能关联上列表。非查重接口用---
                            var apiLog = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                            if (apiLog?.Parameter != null)
                            {
                                apiLog.Parameter.ForEach(s => {
                                    if (s.guid == Guid.Empty)
                                        s.guid = guid;
                                });
                            }
                            if (IsRealDecrypt)
                            {
                                //上报地址解密时间
                                dataSecurity.XiaoDianOrdeReportList(groupOrder.Key, lsGetDecryptRq.Select(x => x.EOrderID).ToList(), 5);
                            }
                            lsGetDecryptRsp = dataSecurity.DecryptValue(groupOrder.Key, PlatformID, lsGetDecryptRq, guid);
                        }
                        SetReceiverInfo(groupOrder, lsGetDecryptRsp, "RetailOrderID");
                    }
                }
                // The log is written once, after every customer group has been processed, and not
                // once per batch.
                Log.AsynWriteApiLog();
                if (isClearApiLog)
                {
                    // ApiLogs is cleared only when this call had to create the log itself, so a
                    // log owned by the surrounding request is left in place.
                    SingleInstanceVariable.ApiLogs?.Clear();
                }

            }
            // The same encrypted-info table is returned, with plaintext in the rows that got a
            // response.
            return dtOrderEncryptInfo;
        }
        #endregion

        #region DataTable对象中收件人敏感信息加密
        /// <summary>
        /// DataTable对象中收件人敏感信息加密
        /// </summary>
        /// <param name="retailOrderData">销售订单数据</param>
        public static DataTable EncryptReceiverInfo(DataTable retailOrderData)
        {
            // The caller's table is copied and never modified. The copy, which is returned,
            // receives the ciphertext and index values.
            DataTable dtInfo = retailOrderData.Copy();
            KS2_SafeLog safeLog = new KS2_SafeLog();
            DataTable dtOrderSessionKey = new DataTable();
            // Groups come from the session-key rows, but the rows to encrypt are picked from the
            // copy by KSCustomer_ID, so the input needs that column.
            dtOrderSessionKey = safeLog.GetKsCustomerSessionKeyByThird(PlatformID, retailOrderData);
            if (dtOrderSessionKey != null && dtOrderSessionKey.Rows.Count > 0)
            {
                OrderDecrypt orderSecurity = new OrderDecrypt();
                //根据消费者ID进行分组
                var groupOrderSessionKey = dtOrderSessionKey.AsEnumerable()
                           .GroupBy(a => ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim());
                /////只有小电是36分组KSCustomer_ID
                foreach (var groupOrder in groupOrderSessionKey)
                {
                    //如果密文为空退出，是sessionkey未按平台分组导致
                    if (string.IsNullOrWhiteSpace(groupOrder.Key))
                    {
                        continue;
                    }
                    if (ConvertService.ConvertToInt(groupOrder.First()["PlatformID"]) != PlatformID)
                    {
                        continue;
                    }
                    //如果是代发订单 且索引正确 服务器拿来解密了 不再加密 直接复用
                    if (ConvertService.ConvertToBool(groupOrder.First()["IsOMSEncryption"]))
                    {
                        // A group already encrypted elsewhere is skipped, and its rows in the copy
                        // keep the values passed in.
                        continue;
                    }
                    // Every row of the copy belonging to this customer is considered, whatever its
                    // platform.
                    DataRow[] drss = dtInfo.Select("KSCustomer_ID='" + groupOrder.Key + "'");
                    List<string> lsOrderNo = new List<string>();
                    List<orderSensitiveInfo> lsEncryptRq = new List<orderSensitiveInfo>();
                    foreach (DataRow dr in drss)
                    {
                        bool isHavePswd = false;
                        orderSensitiveInfo info = new orderSensitiveInfo();
                        // OrderNo is RetailOrderID, the key SetEnCryptInfo uses to match responses
                        // to rows.
                        info.OrderNo = dr["RetailOrderID"].ToString();
                        info.EOrderID = dr["EOrderID"].ToString();
                        // Runs one query per row on the default connection. It is true only when
                        // the order exists with a non-empty SplitRetailOrderID.
                        var isEmptyIndex = CustomConvert.ToBool(Torvoza.Common.Dal.Commons.GetScalar(@"SELECT 1 FROM KS2_RetailOrder  WITH(NOLOCK) WHERE RetailOrderID=@RetailOrderID AND ISNULL(SplitRetailOrderID,'')<>'' ", new Dictionary<string, string> { { "RetailOrderID", info.OrderNo } }), false);
                        // A field flagged as original is not sent for encryption. A missing or
                        // unparsable flag counts as false, so the field is encrypted.
                        if (!CustomConvert.ToBool(dr.DataRowGetColValue("IsOriginalReceiverName"), false))
                        {
                            if (dtInfo.Columns.Contains("ReceiverName"))
                            {
                                info.ReceiverName = dr["ReceiverName"].ToString();
                                isHavePswd = true;
                            }

                        }
                        if (!CustomConvert.ToBool(dr.DataRowGetColValue("IsOriginalReceiverMobile"), false))
                        {
                            if (dtInfo.Columns.Contains("ReceiverMobile"))
                            {
                                info.ReceiverMobile = dr["ReceiverMobile"].ToString();
                                isHavePswd = true;
                            }
                        }
                        if (!CustomConvert.ToBool(dr.DataRowGetColValue("IsOriginalReceiverPhone"), false))
                        {
                            if (dtInfo.Columns.Contains("ReceiverPhone"))
                            {
                                info.ReceiverPhone = dr["ReceiverPhone"].ToString();
                                isHavePswd = true;
                            }
                        }

                        if (!CustomConvert.ToBool(dr.DataRowGetColValue("IsOriginalAddress"), false))
                        {
                            if (dtInfo.Columns.Contains("ReceiverAddress"))
                            {
                                info.ReceiverAddress = dr["ReceiverAddress"].ToString();
                                isHavePswd = true;
                            }
                        }

                        if (isHavePswd)
                        {
                            //1999999重复下单的生成新编码0，替换 有问题的 切分订单
                            if (isEmptyIndex)
                            {
                                info.EOrderID = info.OrderNo;
                                if (!string.IsNullOrEmpty(info.ReceiverAddress))
                                {
                                    dr["ReceiverAddressEncrypt"] = string.Empty;
                                    dr["ReceiverAddressStringIndex"] = string.Empty;
                                }
                                if (!string.IsNullOrEmpty(info.ReceiverPhone))
                                {
                                    dr["ReceiverPhoneEncrypt"] = string.Empty;
                                    dr["ReceiverPhoneStringIndex"] = string.Empty;
                                }
                                if (!string.IsNullOrEmpty(info.ReceiverMobile))
                                {
                                    dr["ReceiverMobileEncrypt"] = string.Empty;
                                    dr["ReceiverMobileStringIndex"] = string.Empty;
                                }
                                if (!string.IsNullOrEmpty(info.ReceiverName))
                                {
                                    dr["ReceiverNameEncrypt"] = string.Empty;
                                    dr["ReceiverNameStringIndex"] = string.Empty;
                                }
                            }
                            else
                            {
                                // Only orders without a SplitRetailOrderID are queued for
                                // EncryptValue.
                                lsEncryptRq.Add(info);
                            }
                        }

                        // Sends a batch when ten are queued, as on the decrypt path.
                        // SetEnCryptInfo receives every row of the customer and matches them by
                        // RetailOrderID.
                        if (lsEncryptRq.Count > 9)
                        {
                            List<orderSensitiveInfo> lsGetEncryptRsp;
                            lsGetEncryptRsp = orderSecurity.EncryptValue(groupOrder.Key, PlatformID, lsEncryptRq);
                            //给sql赋值
                            SetEnCryptInfo(drss, lsGetEncryptRsp);
                            lsEncryptRq.Clear();
                        }

                    }
                    // Sends the remaining one to nine requests of the customer group.
                    if (lsEncryptRq.Count > 0)
                    {
                        List<orderSensitiveInfo> lsGetEncryptRsp;
                        lsGetEncryptRsp = orderSecurity.EncryptValue(groupOrder.Key, PlatformID, lsEncryptRq);
                        //给sql赋值
                        SetEnCryptInfo(drss, lsGetEncryptRsp);
                    }
                }
            }
            // Rows with no response or a skipped group keep their incoming values in the returned
            // copy.
            return dtInfo;
        }

        #endregion


        /// <summary>
        /// 计算索引数据
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="queryInfo"></param>
        /// <returns></returns>
        public static orderSensitiveInfo CalculateStringIndex(string ksCustomer_ID, orderSensitiveInfo queryInfo)
        {
            // When no customer is given, the first KSCustomer_ID from the platform's session-key
            // rows is used. The null order table asks for those rows without any order filter.
            if (string.IsNullOrWhiteSpace(ksCustomer_ID))
            {
                KS2_SafeLog safeLog = new KS2_SafeLog();
                DataTable dtOrderSessionKey = safeLog.GetKsCustomerSessionKeyByThird(PlatformID, null);
                if (dtOrderSessionKey != null && dtOrderSessionKey.Rows.Count > 0)
                {
                    ksCustomer_ID = ConvertService.ConvertToString(dtOrderSessionKey.Rows[0]["KSCustomer_ID"]);
                }
            }
            // When still no customer is found, an empty orderSensitiveInfo is returned and no
            // service call is made.
            if (string.IsNullOrWhiteSpace(ksCustomer_ID))
            {
                return new orderSensitiveInfo();
            }
            OrderDecrypt orderSecurity = new OrderDecrypt();
            // Sends the single query to SearchValue and returns the first result, or an empty
            // object when the list is empty.
            var orderSensitive = orderSecurity.SearchValue(ksCustomer_ID, PlatformID, new List<orderSensitiveInfo>() { queryInfo });
            if (orderSensitive.Count > 0)
            {
                return orderSensitive[0];
            }
            else
            {
                return new orderSensitiveInfo();
            }
        }

        /// <summary>
        /// 根据索引表达式获取特征数据
        /// </summary>
        /// <param name="encryptCode"></param>
        /// <returns></returns>
        public static string GetIndexData(string encryptCode)
        {
            // The first character is treated as the delimiter. For "$abc$def$", splitting on '$'
            // gives "abc" and "def", so "abc" is returned. Callers in this file pass only
            // non-blank values.
            if (encryptCode.Length > 0)
            {
                char first = encryptCode[0];
                // A string starting with a doubled delimiter, such as "$$x", yields an empty
                // index.
                if (encryptCode.StartsWith(first.ToString() + first.ToString()))
                {
                    return string.Empty;
                }
                var singlesArray = encryptCode.Split(new[] { first }, StringSplitOptions.RemoveEmptyEntries);
                // A single piece, as in "$abc", also yields an empty index.
                if (singlesArray.Length > 1)
                {
                    return singlesArray[0];
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// 使用解密结果对收件人信息进行赋值
        /// </summary>
        /// <param name="groupOrder">同一个平台编号的订单集合</param>
        /// <param name="lsGetDecryptRsp">解密返回数据</param>
        /// <param name="ColumnName">判断是sql RetailOrderID还是Table的RetailOrderID</param>
        internal static void SetReceiverInfo(IGrouping<string, DataRow> groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp, string ColumnName)
        {
            // The pattern is unanchored, so it matches an 11-digit number starting with 1, a dash
            // and four digits anywhere in the string.
            string mobileRegular = @"(1[0-9]{10})-([0-9]{4})";
            foreach (DataRow dr in groupOrder)
            {
                var strOrderNo = dr[ColumnName].ToString();
                // Responses are matched by trimmed order number, and Find returns the first match.
                // A row with no response keeps its values, and blank response fields never
                // overwrite a cell.
                var item = lsGetDecryptRsp.Find(a => a.OrderNo.Trim() == strOrderNo.Trim());
                if (item != null)
                {
                    if (!string.IsNullOrWhiteSpace(item.ReceiverAddress))
                    {
                        dr["ReceiverAddress"] = item.ReceiverAddress;
                    }
                    if (!string.IsNullOrWhiteSpace(item.ReceiverName))
                    {
                        dr["ReceiverName"] = item.ReceiverName;
                    }
                    if (!string.IsNullOrWhiteSpace(item.ReceiverPhone))
                    {
                        dr["ReceiverPhone"] = item.ReceiverPhone;
                    }
                    if (!string.IsNullOrWhiteSpace(item.ReceiverMobile))
                    {
                        dr["ReceiverMobile"] = item.ReceiverMobile;
                    }
                }

                ////只有小电是36分组KSCustomer_ID
                if (ConvertService.ConvertToInt(groupOrder.First()["PlatformID"]) == PlatformID)
                {
                    //校验是否为18年后订单
                    string mobileStr = ConvertService.ConvertToString(dr["ReceiverMobile"]);
                    var isMobileMatch = Regex.IsMatch(mobileStr, mobileRegular);
                    // For a mobile such as "13800000000-1234", the suffix "[1234]" is added to a
                    // non-blank name and address that do not end with it yet; the rows of earlier
                    // batches pass here again.
                    if (isMobileMatch)
                    {
                        // For "13800000000-12345", the regex still matches its first four digits,
                        // but the last dash piece "12345" has five characters, so no suffix is
                        // added.
                        string mobileLast = mobileStr.Split(new Char[] { '-' }).LastOrDefault();
                        if (mobileLast.Length == 4)
                        {
                            if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(dr["ReceiverName"])) && !ConvertService.ConvertToString(dr["ReceiverName"]).EndsWith("[" + mobileLast + "]"))
                            {
                                dr["ReceiverName"] = ConvertService.ConvertToString(dr["ReceiverName"]) + "[" + mobileLast + "]";
                            }
                            if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(dr["ReceiverAddress"])) && !ConvertService.ConvertToString(dr["ReceiverAddress"]).EndsWith("[" + mobileLast + "]"))
                            {
                                dr["ReceiverAddress"] = ConvertService.ConvertToString(dr["ReceiverAddress"]) + "[" + mobileLast + "]";
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 小电加密信息赋值
        /// </summary>
        /// <param name="groupOrder"></param>
        /// <param name="lsGetDecryptRsp"></param>
        private static void SetEnCryptInfo(DataRow[] groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp)
        {
            // Each non-blank ciphertext is stored together with the index piece cut from it by
            // GetIndexData. Blank response fields leave both columns unchanged.
            foreach (DataRow dr in groupOrder)
            {
                var strOrderNo = dr["RetailOrderID"].ToString();
                // Rows whose RetailOrderID has no entry in this response, for example rows of
                // other batches, are left as they are.
                var item = lsGetDecryptRsp.Find(a => a.OrderNo.Trim() == strOrderNo.Trim());
                if (item != null)
                {
                    if (!string.IsNullOrWhiteSpace(item.ReceiverAddress))
                    {
                        dr["ReceiverAddressEncrypt"] = item.ReceiverAddress;
                        dr["ReceiverAddressStringIndex"] = GetIndexData(item.ReceiverAddress);
                    }
                    if (!string.IsNullOrWhiteSpace(item.ReceiverName))
                    {
                        dr["ReceiverNameEncrypt"] = item.ReceiverName;
                        dr["ReceiverNameStringIndex"] = GetIndexData(item.ReceiverName);

                    }
                    if (!string.IsNullOrWhiteSpace(item.ReceiverPhone))
                    {
                        dr["ReceiverPhoneEncrypt"] = item.ReceiverPhone;
                        dr["ReceiverPhoneStringIndex"] = GetIndexData(item.ReceiverPhone);

                    }
                    if (!string.IsNullOrWhiteSpace(item.ReceiverMobile))
                    {
                        dr["ReceiverMobileEncrypt"] = item.ReceiverMobile;
                        dr["ReceiverMobileStringIndex"] = GetIndexData(item.ReceiverMobile);
                    }
                }
            }
        }
    }
}
