/*
 * Reads and writes receiver data kept with retail orders: encrypted receiver fields of one
 * platform, order and goods rows for a WMS push, a per-order send index, and secret-number rows.
 * The order reads reduce the caller's table to distinct RetailOrderIDs. They hand those IDs to
 * DatabaseService.QueryByKeys with SQL that joins them through the [{0}] placeholder. Overloads
 * taking db/conn/trans run in the caller's transaction, and the short ones pass nulls. Each save
 * method runs all its statements inside one DatabaseService.Run call on a new connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;

namespace Torvoza.Kingshop.NewDal.Safe
{
    /// <summary>
    /// 零售订单的加密收件人信息
    /// </summary>
    public class SafeRetailOrder
    {
        /// <summary>
        /// 订单与其店铺（A = KS2_RetailOrder，B = KS2_Customer），限调用方的订单（临时表 {0}）与平台 @PlatformID
        /// </summary>
        private const string OrderFromWhere =
            " FROM KS2_RetailOrder A"
            + " INNER JOIN KS2_Customer B ON A.KSCustomer_ID=B.KSCustomer_ID"
            + " WHERE EXISTS(SELECT 1 FROM [{0}] CA WHERE CA.RetailOrderID=A.RetailOrderID)"
            + " AND B.PlatformID=@PlatformID";

        /// <summary>
        /// 订单秘号表的列
        /// </summary>
        private static readonly string[] SecretColumns =
        {
            "RetailOrderID", "EOrderID", "PlatformID", "Scene", "Secret_no", "Secret_no_days", "Secret_no_expire_time", "Privacy_protection"
        };

        /// <summary>
        /// 调用方订单中属于平台 platformID 的订单的加密收件人信息（每单一行）
        /// </summary>
        /// <param name="platformID">平台</param>
        /// <param name="retailOrderData">订单（键列 RetailOrderID）</param>
        public DataTable GetOrderEncryptInfo(int platformID, DataTable retailOrderData)
        {
            return GetOrderEncryptInfo(platformID, retailOrderData, null, null, null);
        }

        /// <summary>
        /// 同上，在调用方的连接与事务上
        /// </summary>
        public DataTable GetOrderEncryptInfo(int platformID, DataTable retailOrderData, Database db, DbConnection conn, DbTransaction trans)
        {
            // The empty extra-column string means the result is exactly Tool.OrderColumns for
            // orders whose shop belongs to platformID.
            return Tool.GetOrderRows(db, conn, trans, retailOrderData, "", platformID);
        }

        /// <summary>
        /// 系统选项的值（如 SystemCustomerID），没有时为 ""
        /// </summary>
        public string GetOptionsData(string key)
        {
            return Torvoza.Common.Dal.Commons.GetOptionData(key);
        }

        /// <summary>
        /// 推送 WMS 的订单（表 "KS2_RetailOrder"）及其商品（表 "KS2_RetailOrderGoods"）
        /// </summary>
        /// <param name="retailOrderData">订单（键列 RetailOrderID）</param>
        /// <param name="platformID">平台，如 "29"</param>
        public DataSet GetSendWmsOrder(DataTable retailOrderData, string platformID)
        {
            return GetSendWmsOrder(retailOrderData, null, null, null, platformID);
        }

        /// <summary>
        /// 同上，在调用方的连接与事务上
        /// </summary>
        public DataSet GetSendWmsOrder(DataTable retailOrderData, Database db, DbConnection conn, DbTransaction trans, string platformID)
        {
            // Both statements reuse OrderFromWhere. So the goods query returns only lines of
            // orders that pass the same platform filter as the order query; goods of a requested
            // order on another platform are not returned.
            string orderSql = "SELECT " + Tool.OrderColumns
                + ",A.Warehouse_No,A.RetailOrderDate,A.PayTime,A.PaymentAmount,A.SellerRemark,A.BuyerRemark"
                + ",A.ReceiverState,A.ReceiverCity,A.ReceiverDistrict,B.SellerNo,B.SessionKey"
                + OrderFromWhere;
            string goodsSql = "SELECT G.RetailOrderID,G.BarCode,G.Quantity,G.DiscountPrice FROM KS2_RetailOrderGoods G"
                + " WHERE EXISTS(SELECT 1" + OrderFromWhere + " AND A.RetailOrderID=G.RetailOrderID)";
            // Convert.ToInt32 throws FormatException on text that is not a whole number. It gives
            // 0 for null, which then matches only shops stored with PlatformID 0.
            Dictionary<string, object> parameters = new Dictionary<string, object> { { "PlatformID", Convert.ToInt32(platformID) } };
            // ToTable(true, ...) keeps distinct RetailOrderID values, so a caller table with one
            // row per goods line still sends each order once. It throws if the column is absent.
            // Because it reads through DefaultView, a RowFilter on the caller's table limits which
            // orders are sent.
            DataTable keys = retailOrderData.DefaultView.ToTable(true, "RetailOrderID");

            // Both SQL texts go into one call, and the code relies on the results coming back in
            // that order: Tables[0] holds orders and Tables[1] holds goods.
            DataSet ds = DatabaseService.QueryByKeys(db, conn, trans, keys, parameters, orderSql, goodsSql);
            ds.Tables[0].TableName = "KS2_RetailOrder";
            ds.Tables[1].TableName = "KS2_RetailOrderGoods";
            return ds;
        }

        /// <summary>
        /// 保存推送 WMS 订单的索引（键：RetailOrderID、ReceiverName、ReceiverPhone、ReceiverMobile、ReceiverAddressStringIndex），每单保留一行
        /// </summary>
        public void SaveSendOrderIndex(Dictionary<string, string> indexData)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            // The input keys ReceiverName, ReceiverPhone and ReceiverMobile fill the
            // ...StringIndex columns of the same name, while ReceiverAddressStringIndex keeps its
            // full name. Every parameter is always set, with null for a missing key, so the SQL
            // never refers to an undefined parameter.
            foreach (string key in new[] { "RetailOrderID", "ReceiverName", "ReceiverPhone", "ReceiverMobile", "ReceiverAddressStringIndex" })
            {
                string value;
                parameters[key] = indexData.TryGetValue(key, out value) ? value : null;
            }

            DatabaseService.Run<object>(null, null, null, (db, conn, trans) =>
            {
                // Deleting and then inserting inside one Run call replaces earlier index rows of
                // the order, so each order keeps one row. If RetailOrderID is missing, the DELETE
                // matches nothing, because a comparison with NULL is never true.
                DatabaseService.NonQuery(db, conn, trans, "DELETE FROM KS2_RetailOrderSendIndex WHERE RetailOrderID=@RetailOrderID", parameters);
                DatabaseService.NonQuery(db, conn, trans,
                    "INSERT INTO KS2_RetailOrderSendIndex(RetailOrderID,ReceiverNameStringIndex,ReceiverPhoneStringIndex,ReceiverMobileStringIndex,ReceiverAddressStringIndex)"
                    + " VALUES (@RetailOrderID,@ReceiverName,@ReceiverPhone,@ReceiverMobile,@ReceiverAddressStringIndex)", parameters);
                // Run needs a return value; this null is ignored.
                return null;
            });
        }

        /// <summary>
        /// 订单信息（用于WMS推送单独拼订单信息）：Tables[0] 每单一行 RetailOrderID、ReceiverName、ReceiverPhone、ReceiverMobile、ReceiverAddress；
        /// 与 WMS 推送一样优先取加密值，加密列为空时取明文
        /// </summary>
        /// <param name="retailOrderData">订单（键列 RetailOrderID）</param>
        public DataSet GetOrderInfo(DataTable retailOrderData)
        {
            return GetOrderInfo(retailOrderData, null, null, null);
        }

        /// <summary>
        /// 同上，在调用方的连接与事务上
        /// </summary>
        public DataSet GetOrderInfo(DataTable retailOrderData, Database db, DbConnection conn, DbTransaction trans)
        {
            // NULLIF turns an empty encrypted value into NULL, so ISNULL falls back to the plain
            // column. For example, ReceiverNameEncrypt '' with ReceiverName 'X' gives 'X', while
            // any non-empty encrypted value wins. Unlike the other order reads, there is no
            // platform filter here.
            string sql = "SELECT A.RetailOrderID"
                + ",ISNULL(NULLIF(A.ReceiverNameEncrypt,''),A.ReceiverName) ReceiverName"
                + ",ISNULL(NULLIF(A.ReceiverPhoneEncrypt,''),A.ReceiverPhone) ReceiverPhone"
                + ",ISNULL(NULLIF(A.ReceiverMobileEncrypt,''),A.ReceiverMobile) ReceiverMobile"
                + ",ISNULL(NULLIF(A.ReceiverAddressEncrypt,''),A.ReceiverAddress) ReceiverAddress"
                + " FROM KS2_RetailOrder A"
                + " WHERE EXISTS(SELECT 1 FROM [{0}] CA WHERE CA.RetailOrderID=A.RetailOrderID)";
            DataTable keys = retailOrderData.DefaultView.ToTable(true, "RetailOrderID");
            return DatabaseService.QueryByKeys(db, conn, trans, keys, null, sql);
        }

        /// <summary>
        /// 订单秘号（隐私/虚拟号）表的空表（RetailOrderID、EOrderID、PlatformID、Scene、Secret_no、Secret_no_days、Secret_no_expire_time、Privacy_protection）
        /// </summary>
        public DataTable GetOrderSecretInfoTable()
        {
            // WHERE 1=0 returns no rows but keeps the column schema. Callers can then add rows
            // whose columns match what SaveOrderSecretInfoAysn reads.
            return DatabaseService.Query(null, null, null,
                "SELECT " + string.Join(",", SecretColumns) + " FROM KS2_RetailOrderSecretNo WHERE 1=0", null).Tables[0];
        }

        /// <summary>
        /// 保存订单秘号（同一 RetailOrderID + EOrderID + Secret_no 已有的不再保存）。
        /// 保存在返回前完成；出错只记日志，不抛给调用方
        /// </summary>
        /// <param name="secretInfo">GetOrderSecretInfoTable 的表及新加的行</param>
        public void SaveOrderSecretInfoAysn(DataTable secretInfo)
        {
            // Any exception reaching this catch is logged and not rethrown, so the caller cannot
            // tell whether any row was saved. Causes include a null table, a row lacking one of
            // SecretColumns, or a database error.
            try
            {
                // This builds INSERT ... SELECT @RetailOrderID,@EOrderID,... guarded by NOT
                // EXISTS, so the duplicate check and the insert are one statement, and a stored
                // triple is skipped without error. Because NULL never equals NULL, a row with null
                // EOrderID or Secret_no is inserted every time.
                string sql = "INSERT INTO KS2_RetailOrderSecretNo(" + string.Join(",", SecretColumns) + ")"
                    + " SELECT @" + string.Join(",@", SecretColumns)
                    + " WHERE NOT EXISTS(SELECT 1 FROM KS2_RetailOrderSecretNo CA"
                    + " WHERE CA.RetailOrderID=@RetailOrderID AND CA.EOrderID=@EOrderID AND CA.Secret_no=@Secret_no)";
                // All rows share one Run call and the same db/conn/trans. Each insert sees the
                // rows inserted before it, so duplicates within the same table are skipped too.
                DatabaseService.Run<object>(null, null, null, (db, conn, trans) =>
                {
                    foreach (DataRow row in secretInfo.Rows)
                    {
                        Dictionary<string, object> parameters = new Dictionary<string, object>();
                        foreach (string column in SecretColumns)
                        {
                            // DBNull cells become null parameter values; other values keep their
                            // DataRow types.
                            parameters[column] = row[column] is DBNull ? null : row[column];
                        }
                        DatabaseService.NonQuery(db, conn, trans, sql, parameters);
                    }
                    return null;
                });
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("SafeRetailOrder.SaveOrderSecretInfoAysn", ex);
            }
        }
    }
}
