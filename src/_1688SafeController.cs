/*
 * Fills in decrypted receiver details for the platform 14 rows of an order table.
 * DecryptDataTableReceiverInfo picks those rows, copies them into a separate table and passes it
 * to DecryptReceiverInfo. That method loads stored order data through SafeRetailOrder, creates one
 * ApiEncryptClient per KSCustomer_ID, requests each EOrderID and overwrites the receiver fields of
 * the loaded rows. Each request is recorded in an ApiLogModel shared through
 * SingleInstanceVariable and written out by Log.AsynWriteApiLog. The returned rows are matched
 * back to the caller's rows by RetailOrderID, so the caller's table is changed in place.
 */
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Kingshop.Api._1688Safe;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Entity._1688;
using Torvoza.Kingshop.NewDal.Safe;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Torvoza.Kingshop.SafeController
{
    /// <summary>
    /// 解密控制层
    /// </summary>
    public class _1688SafeController
    {
        /// <summary>
        /// 为分页表(源表)的RetailOrderID联合查询OrderStaging(目标表), 将表的ReceiverName/ReceiverMobile/ReceiverPhone/ReceiverAddress查询为解密的信息, 再转移到源表
        /// </summary>
        /// <param name="retailOrderData">RetailOrderID跟PlatformID字段不能少, 多次连续调用当心没接口可调用</param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData)
        {
            // Passing nulls selects the query overload that takes no db, connection or
            // transaction.
            DecryptDataTableReceiverInfo(retailOrderData, null, null, null);
        }

        /// <summary>
        /// 为分页表(源表)的RetailOrderID联合查询OrderStaging(目标表), 将表的ReceiverName/ReceiverMobile/ReceiverPhone/ReceiverAddress查询为解密的信息, 再转移到源表
        /// </summary>
        /// <param name="retailOrderData">RetailOrderID跟PlatformID字段不能少, 多次连续调用当心没接口可调用</param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, Database db, DbConnection conn, DbTransaction trans)
        {
            #region 1.基础数据

            // Without a PlatformID column, every row is treated as a platform 14 order.
            bool isExistsPlatformID = retailOrderData.Columns.Contains("PlatformID");
            // 得到1688数据的枚举
            var retailOrderData1688 = retailOrderData.AsEnumerable();
            if (isExistsPlatformID)
            {
                // 如果是其他平台的数据, 直接中断返回
                if (retailOrderData1688.FirstOrDefault(s => s["PlatformID"]?.ToString().Trim() == "14") == null)
                    return;
                // This stays a lazy query over the caller's own rows, so rows reached through it
                // later are the originals, and writing to them changes retailOrderData.
                retailOrderData1688 = retailOrderData1688.Where(s => s["PlatformID"]?.ToString().Trim() == "14");
            }
            // This check is also needed because CopyToDataTable throws on a sequence with no rows,
            // which an empty table without a PlatformID column would produce.
            if (retailOrderData1688.Count() == 0)
                return;

            #endregion

            #region 2.解密联系人信息

            DataTable receiverData = null;
            // The shared connection is used only when both db and conn are set; trans is forwarded
            // as given and may be null.
            if (db != null && conn != null)
            {
                // 使用同一条db, conn查询
                receiverData = DecryptReceiverInfo(retailOrderData1688.CopyToDataTable(), db, conn, trans);
            }
            else
            {
                // CopyToDataTable passes a detached copy, so the lookup cannot change the caller's
                // rows directly; results reach them only through the copy loop below.
                receiverData = DecryptReceiverInfo(retailOrderData1688.CopyToDataTable());
            }

            #endregion

            #region 3.赋值
            // A null or empty result leaves the caller's table unchanged.
            if (receiverData != null && receiverData.Rows.Count > 0)
            {
                // 判断是否包含联系人下列字段
                bool isExistsReceiverName = retailOrderData.Columns.Contains("ReceiverName");
                // Each receiver column is copied only if the caller's table has it, so a table
                // without ReceiverPhone still receives the other three fields.
                bool isExistsReceiverMobile = retailOrderData.Columns.Contains("ReceiverMobile");
                bool isExistsReceiverPhone = retailOrderData.Columns.Contains("ReceiverPhone");
                bool isExistsReceiverAddress = retailOrderData.Columns.Contains("ReceiverAddress");
                foreach (DataRow dr in receiverData.Rows)
                {
                    // 注: 相同平台下, 重复RetailOrderID会有, 需相应修改
                    string strRetailOrderID = ConvertService.ConvertToString(dr["RetailOrderID"]);
                    // Matching is by RetailOrderID text. Every caller row that shares an ID gets
                    // the same values, and if the result holds the same ID twice, the later row
                    // wins.
                    var rows = retailOrderData1688.Where(s => s["RetailOrderID"].ToString() == strRetailOrderID);
                    // 如果是重复RetailOrderID, 第一遍循环不可以break
                    foreach (DataRow dr2 in rows)
                    {
                        // 转移
                        if (isExistsReceiverName)
                        {
                            dr2["ReceiverName"] = dr["ReceiverName"];
                        }
                        if (isExistsReceiverMobile)
                        {
                            dr2["ReceiverMobile"] = dr["ReceiverMobile"];
                        }
                        if (isExistsReceiverPhone)
                        {
                            dr2["ReceiverPhone"] = dr["ReceiverPhone"];
                        }
                        if (isExistsReceiverAddress)
                        {
                            dr2["ReceiverAddress"] = dr["ReceiverAddress"];
                        }
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// 获取待加密的主数据, 通过OrderStaging(目标表)得到, 联合表的RetailOrderID查询表的ReceiverName/ReceiverMobile/ReceiverPhone/ReceiverAddress
        /// </summary>
        /// <param name="retailOrderData">RetailOrderID跟PlatformID字段不能少, 多次连续调用当心没接口可调用</param>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData)
        {
            return DecryptReceiverInfo(retailOrderData, null, null, null);
        }

        /// <summary>
        /// 获取待加密的主数据, 通过OrderStaging(目标表)得到, 联合表的RetailOrderID查询表的ReceiverName/ReceiverMobile/ReceiverPhone/ReceiverAddress
        /// 注: 此方法自带解密
        /// </summary>
        /// <param name="retailOrderData">RetailOrderID跟PlatformID字段不能少, 多次连续调用当心没接口可调用</param>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, Database db, DbConnection conn, DbTransaction trans)
        {
            SafeRetailOrder safeRetailOrder = new SafeRetailOrder();
            DataTable encryptData = new DataTable();
            // 得到PlatformID跟ReceiverName数据
            if (db != null && conn != null)
            {
                // 使用同一条db, conn查询
                encryptData = safeRetailOrder.GetOrderEncryptInfo(14, retailOrderData, db, conn, trans);
            }
            else
            {
                // Platform 14 is passed as a literal, matching the filter applied in
                // DecryptDataTableReceiverInfo.
                encryptData = safeRetailOrder.GetOrderEncryptInfo(14, retailOrderData);
            }

            // This becomes true only when no log entry for the current ApiGuID existed and one was
            // created during this call.
            bool isHttpRequest = false;
            if (encryptData != null && encryptData.Rows.Count > 0)
            {
                // 按客户编码分组获取数据
                var retailOrderDataEnumerable = encryptData.AsEnumerable();

                // 按客户分组查询
                var retailOrderEnumerableGroup = retailOrderDataEnumerable.GroupBy(a => ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim());
                // One ApiEncryptClient is created per trimmed KSCustomer_ID; rows with a blank ID
                // are returned as loaded, without any request.
                foreach (var groupOrder in retailOrderEnumerableGroup)
                {
                    // 如果客户编码空继续
                    if (string.IsNullOrWhiteSpace(groupOrder.Key))
                        continue;
                    // 实例化
                    ApiEncryptClient client = new ApiEncryptClient(groupOrder.Key);
                    // 请求, 组装变更数据
                    foreach (var order in groupOrder)
                    {
                        // 判断是否手动冲突接口查询收货信息
                        bool isManualUpdateReceiverInfo = ConvertService.ConvertToBool(order["IsManualUpdateReceiverInfo"]);
                        // 如果后台手动更新, 直接不处理
                        if (isManualUpdateReceiverInfo)
                            continue;

                        // 获取拆分的EOrderID值
                        string[] eOrderIDs = ConvertService.ConvertToString(order["EOrderID"]).Split(',');
                        // 循环请求
                        foreach (var eOrderID in eOrderIDs)
                        {
                            // The same OAID is sent with each EOrderID split from one row.
                            string oaid = ConvertService.ConvertToString(order["OAID"]);
                            // 请求返回结果
                            OrderModel model = client.EncryptValueByCaid(eOrderID, oaid);

                            // 日志
                            ApiLogModel apiLogModel = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                            // A new entry is requested only when SingleInstanceVariable.ApiLogs
                            // has no entry whose ID equals ApiGuID.
                            if (apiLogModel == null)
                            {
                                apiLogModel = Commons.Common.GetApiLog("接口解密");
                                // 标记, 写完日志后清空
                                isHttpRequest = true;
                            }
                            // If GetApiLog also returns null, the request is not logged, but its
                            // result is still applied below.
                            if (apiLogModel != null)
                            {
                                // Every request is added to Parameter.
                                apiLogModel.Parameter ??= new List<ApiParameterModel>();
                                // IsSuccess only records whether a model came back; RequestParam
                                // is rebuilt here as a JSON string from eOrderID and oaid.
                                apiLogModel.Parameter.Add(new ApiParameterModel
                                {
                                    EOrderID = eOrderID,
                                    KSCustomer_ID = groupOrder.Key,
                                    PlatformID = "14",
                                    RetailOrderID = CustomConvert.ToString(order["RetailOrderID"]),
                                    IsSuccess = model != null,
                                    RequestDateTime = DateTime.Now,
                                    RequestParam = "{\"orderId\":\"" + eOrderID + "\",\"caid\":\"" + oaid + "\"}",
                                    Result = CustomConvert.ToJson(model),
                                    ThirdApiName = "param2/1/com.alibaba.logistics/alibaba.trade.logisticsRecevier.decrypt/"
                                });
                            }
                            // 如果不等于null, 获取数据
                            if (model != null)
                            {
                                // Values are written into encryptData, the table returned to the
                                // caller, and not into the input table.
                                order["ReceiverMobile"] = model.Mobile;
                                order["ReceiverPhone"] = model.Phone;
                                // When Area is blank the address is taken as is; otherwise Area and
                                // Town are prefixed.
                                order["ReceiverAddress"] = string.IsNullOrWhiteSpace(model.Area) ? model.Address : model.Area + model.Town + model.Address;
                                order["ReceiverName"] = model.ContactPerson;
                                // The first non-null response ends the search for that row. With
                                // EOrderID 'A,B', B is requested only if A returns null, and if
                                // every part returns null the row keeps the values loaded by
                                // GetOrderEncryptInfo.
                                break;
                            }
                        }
                    }
                }
                // 录日志
                Log.AsynWriteApiLog();
                // Logs are written only when encryptData had rows, and the shared list is emptied
                // only if this call created the log entry. An entry found under ApiGuID is left in
                // place.
                if (isHttpRequest)
                {
                    SingleInstanceVariable.ApiLogs?.Clear();
                }
            }
            // This may be null if GetOrderEncryptInfo returned null; rows skipped above keep the
            // values they were loaded with.
            return encryptData;
        }
    }
}
