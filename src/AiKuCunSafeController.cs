/*
 * Decrypts the encrypted receiver fields (name, mobile, phone, address) of orders held in a
 * DataTable and writes the plain values back into that table. The load step returns a table of
 * encrypted values. Its rows are grouped by trimmed KSCustomer_ID, and each group gets its own
 * OrderDecrypt client. Each row is resolved to one order id, looked up again in KS2_RetailOrder,
 * and queued; batches are sent to DecryptValue, and SetReceiverInfo writes the results back by
 * RetailOrderID. A shared static API log collects one parameter per queued order, tagged with the
 * batch Guid that carried it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torvoza.Kingshop.NewDal.Safe;
using System.Data;
using Torvoza.Core;
using Torvoza.Kingshop.Api.AiKuCunSafe;
using Torvoza.Kingshop.Commons;
using Torvoza.Common.Dal;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;

namespace Torvoza.Kingshop.SafeController
{
    /// <summary>
    /// Stateless static helper. Its only member data is the fixed PlatformID, which filters input
    /// rows, customer groups and the load query.
    /// </summary>
    public class AiKuCunSafeController
    {
        /// <summary>
        /// Overload for callers without a transaction. The three nulls make every database read
        /// below use the default connection path.
        /// </summary>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, Dictionary<string, object> para)
        {
            DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, para, null, null, null);
        }

        /// <summary>
        /// 解密会话表收货人信息
        /// </summary>
        /// <param name="retailOrderData"></param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, Dictionary<string, object> para, Database db, DbConnection conn, DbTransaction trans)
        {
            // Shortcut. If the table has a PlatformID column and no row matches the fixed
            // PlatformID, nothing is decrypted. If the column is missing, the work goes ahead.
            if (retailOrderData.Columns.Contains("PlatformID"))
            {
                DataRow[] drArray = retailOrderData.Select("PlatformID='" + PlatformID + "'");
                if (drArray.Length == 0)
                {
                    return;
                }
            }

            // Does the loading and decrypting. It returns a separate table whose rows already hold
            // plain values, filled in place by SetReceiverInfo.
            DataTable dtOrderDecryptInfoResult = DecryptReceiverInfo(retailOrderData, para,db,conn,trans);
            if (dtOrderDecryptInfoResult != null && dtOrderDecryptInfoResult.Rows.Count > 0)
            {
                // Copies results back by RetailOrderID. Every input row with that id is updated,
                // so duplicate order rows all receive the same values.
                foreach (DataRow dr in dtOrderDecryptInfoResult.Rows)
                {
                    string rid = ConvertService.ConvertToString(dr["RetailOrderID"]);
                    DataRow[] drArray = retailOrderData.Select("RetailOrderID='" + rid + "'");
                    foreach (DataRow dr2 in drArray)
                    {
                        // Each field is copied only when the caller's table has that column. This
                        // matches the column checks DecryptReceiverInfo used when it decided which
                        // fields to queue.
                        if (retailOrderData.Columns.Contains("ReceiverName"))
                        {
                            dr2["ReceiverName"] = dr["ReceiverName"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverMobile"))
                        {
                            dr2["ReceiverMobile"] = dr["ReceiverMobile"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverPhone"))
                        {
                            dr2["ReceiverPhone"] = dr["ReceiverPhone"];
                        }
                        // With notProcessAddress set, the caller's ReceiverAddress is left as it
                        // was, even though the address may have been decrypted in the result
                        // table.
                        if (retailOrderData.Columns.Contains("ReceiverAddress") && !notProcessAddress)
                        {
                            dr2["ReceiverAddress"] = dr["ReceiverAddress"];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 解密会话表收货人信息
        /// </summary>
        /// <param name="retailOrderData"></param>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, Dictionary<string, object> para)
        {
            // Overload without a transaction. The nulls route the load query and the per-order
            // lookups through the default connection.
            return DecryptReceiverInfo(retailOrderData, para, null, null, null);
        }

        /// <summary>
        /// 解密会话表收货人信息
        /// </summary>
        /// <param name="retailOrderData"></param>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, Dictionary<string, object> para, Database db, DbConnection conn, DbTransaction trans)
        {
            SafeRetailOrder safeRetailOrderDal = new SafeRetailOrder();
            DataTable dtOrderDecryptInfoResult = new DataTable();
            // The transaction-bound overload is used only when both db and conn are non-null.
            // trans may still be null in that case.
            dtOrderDecryptInfoResult = db != null && conn != null ? safeRetailOrderDal.GetOrderEncryptInfo(PlatformID, retailOrderData, db, conn, trans) : safeRetailOrderDal.GetOrderEncryptInfo(PlatformID, retailOrderData);
            // Set when this call had to create its own API log entry, so the shared static log
            // list is cleared once the log has been written.
            bool isClearLog = false;
            if (dtOrderDecryptInfoResult != null && dtOrderDecryptInfoResult.Rows.Count > 0)
            {
                // Rows are grouped by trimmed KSCustomer_ID because each customer needs its own
                // OrderDecrypt client and its own batches.
                var orderRealData =
                        from q in dtOrderDecryptInfoResult.AsEnumerable()
                        group q by ConvertService.ConvertToString(q["KSCustomer_ID"]).Trim();

                foreach (var groupOrder in orderRealData)
                {
                    // Groups with a blank customer key are skipped, and their rows stay encrypted
                    // in the returned table.
                    if (string.IsNullOrWhiteSpace(groupOrder.Key)) { continue; }
                    // Only the first row of the group is checked. A group whose first row has
                    // another PlatformID is skipped as a whole.
                    if (ConvertService.ConvertToInt(groupOrder.First()["PlatformID"]) != PlatformID) { continue; }
                    OrderDecrypt orderDecrypt = new OrderDecrypt(groupOrder.Key);
                    List<string> lstProcessEOrderId = new List<string>();
                    List<orderSensitiveInfo> lsinfos = new List<orderSensitiveInfo>();
                    foreach (DataRow drone in groupOrder)
                    {
                        // ToString on a DBNull cell yields an empty string, so the blank checks
                        // below also cover missing values.
                        string EOrderId = drone["EOrderID"].ToString();
                        string orderRid = drone["RetailOrderID"].ToString();
                        //数据以DataRow为单位进行解密处理，处理完成回写
                        string receiverNameExist = drone["ReceiverNameEncrypt"].ToString();
                        string receiverMobileExist = drone["ReceiverMobileEncrypt"].ToString();
                        string receiverPhoneExist = drone["ReceiverPhoneEncrypt"].ToString();
                        string receiverAddressExist = drone["ReceiverAddressEncrypt"].ToString();
                        bool IsManual = ConvertService.ConvertToBool(drone["IsManual"]);
                        // Gates the whole queuing step. A row with no non-blank field that
                        // IsEncryptData recognises as encrypted, in a column the caller's table
                        // has, is never sent for decryption.
                        bool HaveEncryptData = false;

                        //收货人信息解密字段
                        orderSensitiveInfo decryptBase = new orderSensitiveInfo();

                        //判断会话表是否有数据
                        if (!string.IsNullOrWhiteSpace(receiverNameExist) && retailOrderData.Columns.Contains("ReceiverName") && IsEncryptData(receiverNameExist))
                        {
                            HaveEncryptData = true;
                            decryptBase.ReceiverName = receiverNameExist;
                        }
                        if (!string.IsNullOrWhiteSpace(receiverMobileExist) && retailOrderData.Columns.Contains("ReceiverMobile") && IsEncryptData(receiverMobileExist))
                        {
                            HaveEncryptData = true;
                            decryptBase.ReceiverMobile = receiverMobileExist;
                        }
                        if (!string.IsNullOrWhiteSpace(receiverPhoneExist) && retailOrderData.Columns.Contains("ReceiverPhone") && IsEncryptData(receiverPhoneExist))
                        {
                            HaveEncryptData = true;
                            decryptBase.ReceiverPhone = receiverPhoneExist;
                        }
                        if (!string.IsNullOrWhiteSpace(receiverAddressExist) && retailOrderData.Columns.Contains("ReceiverAddress") && IsEncryptData(receiverAddressExist))
                        {
                            HaveEncryptData = true;
                            decryptBase.ReceiverAddress = receiverAddressExist;
                        }

                        if (HaveEncryptData)
                        {
                            decryptBase.OrderNo = orderRid;
                            // For rows of type KSJZordertype.整单退款转货单 with an OldEOrderID, only the
                            // first comma-separated id of OldEOrderID is used in place of
                            // EOrderID.
                            if (CustomConvert.ToInt32(drone["OrderType"], 0) == (int)KSJZordertype.整单退款转货单) //整单退款转换的会话单，合并订单情况下 系统合并相同OrderId的订单进行拆分，所以需要在解密真实交易号 避免第二次解密导致 改地址出现问题
                            {
                                if (!string.IsNullOrEmpty(drone["OldEOrderID"]?.ToString()))
                                {
                                    EOrderId = drone["OldEOrderID"].ToString().Split(',')[0];
                                }
                            }
                            // Empty entries are dropped, so "A,,B" yields ["A","B"]. Each id is
                            // tried in order until one qualifies.
                            string[] eorderid = EOrderId.Split(new char[] { ',' },StringSplitOptions.RemoveEmptyEntries);
                            // With a manual receiver update the RetailOrderID stands in as the
                            // EOrderID and no lookup is done.
                            if (CustomConvert.ToBool(drone["IsManualUpdateReceiverInfo"], false)) //手动改地址(慎用)
                            {
                                // The manual path skips the completed-status check, the
                                // OldEOrderID swap and the O/H prefix test applied on the lookup
                                // path.
                                decryptBase.EOrderID = orderRid;
                                lsinfos.Add(decryptBase);
                            }
                            else
                            {
                                foreach (var itemEorderid in eorderid)
                                {
                                    if (string.IsNullOrWhiteSpace(itemEorderid)) { continue; }
                                    EOrderId = itemEorderid;

                                    // Writes the id being tried back into the row. After the loop,
                                    // the row holds the id that was queued, or the last id tried
                                    // if none qualified.
                                    drone["EOrderID"] = itemEorderid;

                                    // Single quotes are doubled so the id stays inside the SQL
                                    // string literal built on the next line.
                                    string safeEorderid = itemEorderid.Replace("'", "''");
                                    DataTable orderTable = (db != null && conn != null ? NewDal.Tool.GetTableBySql(db, conn, trans, "SELECT TOP 1 * FROM KS2_RetailOrder WITH(NOLOCK) WHERE EOrderID = '" + safeEorderid + "'") : NewDal.Tool.GetTableBySql("SELECT TOP 1 * FROM KS2_RetailOrder WITH(NOLOCK) WHERE EOrderID = '" + safeEorderid + "'")).Tables[0];
                                    if (orderTable != null && orderTable.Rows.Count > 0) //解决真实交易号查询不到信息的问题
                                    {
                                        // An order found in KS2_RetailOrder whose status is 完成 is
                                        // passed over, and the next id is tried.
                                        if (ConvertService.ConvertToInt(orderTable.Rows[0]["OrderStatusID"]) == (int)KSRetailOrderStatus.完成) //完成订单直接跳过
                                        {
                                            continue;
                                        }
                                        // Values from the looked-up order replace the session
                                        // row's values when they are non-blank. Unlike the earlier
                                        // checks, no IsEncryptData test is applied here.
                                        receiverNameExist = orderTable.Rows[0]["ReceiverNameEncrypt"].ToString();
                                        receiverMobileExist = orderTable.Rows[0]["ReceiverMobileEncrypt"].ToString();
                                        receiverPhoneExist = orderTable.Rows[0]["ReceiverPhoneEncrypt"].ToString();
                                        receiverAddressExist = orderTable.Rows[0]["ReceiverAddressEncrypt"].ToString();
                                        string oldeid = orderTable.Rows[0]["OldEOrderID"].ToString();
                                        // Example: OldEOrderID "123" replaces the id, while "O123"
                                        // or "h9" keeps the current one. The replacement then
                                        // decides the prefix test below and is the id sent for
                                        // decryption.
                                        if (!string.IsNullOrEmpty(oldeid) && !oldeid.ToUpper().StartsWith("O") && !oldeid.ToUpper().StartsWith("H")) //当订单为转换单并且老的真实交易号不是O或H开头的情况下
                                        {
                                            EOrderId = oldeid;
                                        }

                                        if (!string.IsNullOrWhiteSpace(receiverNameExist) && retailOrderData.Columns.Contains("ReceiverName"))
                                        {
                                            HaveEncryptData = true;
                                            decryptBase.ReceiverName = receiverNameExist;
                                        }
                                        if (!string.IsNullOrWhiteSpace(receiverMobileExist) && retailOrderData.Columns.Contains("ReceiverMobile"))
                                        {
                                            HaveEncryptData = true;
                                            decryptBase.ReceiverMobile = receiverMobileExist;
                                        }
                                        if (!string.IsNullOrWhiteSpace(receiverPhoneExist) && retailOrderData.Columns.Contains("ReceiverPhone"))
                                        {
                                            HaveEncryptData = true;
                                            decryptBase.ReceiverPhone = receiverPhoneExist;
                                        }
                                        if (!string.IsNullOrWhiteSpace(receiverAddressExist) && retailOrderData.Columns.Contains("ReceiverAddress"))
                                        {
                                            HaveEncryptData = true;
                                            decryptBase.ReceiverAddress = receiverAddressExist;
                                        }

                                        // Case-insensitive. Ids beginning with O or H, and rows
                                        // flagged IsManual, are never queued on this path. If no
                                        // id qualifies, the row stays encrypted.
                                        if (!(EOrderId.ToUpper().StartsWith("O") || EOrderId.ToUpper().StartsWith("H") || IsManual)) //订单号开头不为O和H时和表Ks2_RetailOrder中的EOrderID进行做的判断同时这次更改可以提高解密的速度
                                        {
                                            decryptBase.EOrderID = EOrderId;
                                            lsinfos.Add(decryptBase);
                                            #region 日志
                                            // Looks for the log entry of the current call in the
                                            // shared static list. If it is absent, it builds one
                                            // through GetApiLog and marks it for clearing
                                            // afterwards.
                                            ApiLogModel log = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                                            if (log == null)
                                            {
                                                log = Commons.Common.GetApiLog("");
                                                isClearLog = true;
                                            }

                                            if (log != null)
                                            {
                                                // Adds this order to the log's parameters.
                                                (log.Parameter ??= new List<ApiParameterModel>()).Add(new ApiParameterModel { EOrderID = EOrderId, KSCustomer_ID = groupOrder.Key, PlatformID = PlatformID.ToString(), RetailOrderID = orderRid });
                                            }
                                            #endregion
                                            // Stops at the first qualifying id, so each row adds
                                            // at most one entry to the batch.
                                            break;
                                        }
                                    }
                                }
                            }




                            //超过20调一次接口
                            if (lsinfos.Count > 20)
                            {
                                // New batch id. It is stamped on every log parameter still holding
                                // Guid.Empty, which ties those parameters to this DecryptValue
                                // call. Parameters stamped by earlier batches keep their id.
                                Guid guid = System.Guid.NewGuid();
                                ApiLogModel log = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                                if (log != null && log.Parameter != null)
                                {
                                    log.Parameter.ForEach(s =>
                                    {
                                        if (s.guid == System.Guid.Empty)
                                            { s.guid = guid; }
                                    });
                                }

                                // Results come back as orderSensitiveInfo items whose OrderNo
                                // carries the RetailOrderID set when the entry was queued.
                                List<orderSensitiveInfo> lsGetDecryptRsp = orderDecrypt.DecryptValue(lsinfos, guid);
                                //更新datatable中的数据
                                SetReceiverInfo(groupOrder, lsGetDecryptRsp, "RetailOrderID");
                                // Emptied after each flush, so the next batch starts fresh and
                                // nothing is sent twice.
                                lsinfos.Clear();
                            }
                        }
                    }

                    //提交剩余的数据
                    if (lsinfos.Count > 0)
                    {
                        // Sends whatever is left for this customer group, using the same stamping
                        // and write-back as the in-loop flush.
                        Guid guid = System.Guid.NewGuid();
                        ApiLogModel log = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                        if (log != null && log.Parameter != null)
                        {
                            log.Parameter.ForEach(s =>
                            {
                                if (s.guid == System.Guid.Empty)
                                { s.guid = guid; }
                            });
                        }

                        List<orderSensitiveInfo> lsGetDecryptRsp = orderDecrypt.DecryptValue(lsinfos, guid);
                        //更新datatable中的数据
                        SetReceiverInfo(groupOrder, lsGetDecryptRsp, "RetailOrderID");
                    }
                }
                //写接口日志
                Log.AsynWriteApiLog();
                if (isClearLog)
                {
                    // Clears the whole shared list, not just this call's entry, and only when this
                    // call created its own log.
                    SingleInstanceVariable.ApiLogs?.Clear();
                }
            }
            // Can be null or empty when nothing was found. Rows that were skipped or not returned
            // by DecryptValue keep their encrypted values.
            return dtOrderDecryptInfoResult;
        }

        /// <summary>
        /// 计算指定的字符串在给定订单渠道及目标值类型下的位置
        /// </summary>
        /// <param name="orderChannel"></param>
        /// <param name="queryInfo"></param>
        /// <param name="dtKSCust"></param>
        /// <returns></returns>
        public static orderSensitiveInfo CalculateStringIndex(string orderChannel,
            orderSensitiveInfo queryInfo,
            DataTable dtKSCust = null)
        {
            try
            {
                // Builds the client from the given customer table instead of a customer key, then
                // searches a one-item list.
                OrderDecrypt orderDecrypt = new OrderDecrypt(dtKSCust);
                var ary = orderDecrypt.SearchValue(orderChannel, new List<orderSensitiveInfo> { queryInfo });
                // Returns the first result. An empty result and any exception both yield a blank
                // orderSensitiveInfo, so callers cannot tell a failure from no match.
                return ary.Count > 0 ? ary[0] : new orderSensitiveInfo();
            }
            catch (Exception)
            {
                return new orderSensitiveInfo();
            }
        }

        /// <summary>
        /// 更新Datatable中的数据
        /// </summary>
        /// <param name="groupOrder"></param>
        /// <param name="lsGetDecryptRsp"></param>
        private static void SetReceiverInfo(IGrouping<string, DataRow> groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp, string ColumnName)
        {
            // Walks the group's rows from the loaded table, not the caller's table.
            // DecryptDataTableReceiverInfo copies them across later.
            foreach (DataRow item in groupOrder)
            {
                string strOrderNo = item[ColumnName].ToString();
                // Both sides are trimmed, and the first response with a matching OrderNo wins.
                // Rows without a match are left unchanged.
                orderSensitiveInfo temp = lsGetDecryptRsp.Find(a => a.OrderNo.Trim() == strOrderNo.Trim());
                if (temp != null)
                {
                    // Blank decrypted values never overwrite a cell, so a field the service left
                    // empty keeps its earlier contents.
                    if (!string.IsNullOrWhiteSpace(temp.ReceiverAddress))
                    {
                        item["ReceiverAddress"] = temp.ReceiverAddress;
                    }
                    if (!string.IsNullOrWhiteSpace(temp.ReceiverName))
                    {
                        item["ReceiverName"] = temp.ReceiverName;
                    }
                    if (!string.IsNullOrWhiteSpace(temp.ReceiverPhone))
                    {
                        item["ReceiverPhone"] = temp.ReceiverPhone;
                    }
                    if (!string.IsNullOrWhiteSpace(temp.ReceiverMobile))
                    {
                        item["ReceiverMobile"] = temp.ReceiverMobile;
                    }
                }
            }
        }

        /// <summary>
        /// 是否是加密内容
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsEncryptData(string value)
        {
            // Delegates to ApiEncryptClient. This class uses the result only to decide which
            // session-row fields are queued before any lookup.
            return ApiEncryptClient.IsEncryptData(value);
        }

        /// <summary>
        /// 平台固定值
        /// </summary>
        private static readonly int PlatformID = 30;
    }
}
