/*
 * Thin wrappers over DatabaseService for ad hoc SQL, plus the shared order query the platform DAL
 * classes use to read receiver data. The helpers come in pairs: the db/conn/trans overload does
 * the work, and the short one passes three nulls. GetOrderRows builds one parameter per platform
 * ID and a SELECT over KS2_RetailOrder joined to KS2_Customer. It then hands the caller's distinct
 * RetailOrderIDs and that SQL, which still holds the [{0}] placeholder, to QueryByKeys.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// SQL 帮助：带 db/conn/trans 的重载在调用方的连接与事务上执行，其余的在默认数据库的新连接上执行
    /// </summary>
    public static class Tool
    {
        /// <summary>
        /// 订单加密信息查询共用的订单列（A = KS2_RetailOrder，B = KS2_Customer）
        /// </summary>
        internal const string OrderColumns =
            "A.RetailOrderID,A.KSCustomer_ID,B.PlatformID,A.EOrderID,A.OldEOrderID,A.IsSplit,A.IsMerge,A.OrderType,A.OrderStatusID"
            + ",A.IsManual,A.IsManualUpdateReceiverInfo,A.OAID"
            + ",A.ReceiverName,A.ReceiverMobile,A.ReceiverPhone,A.ReceiverAddress"
            + ",A.ReceiverNameEncrypt,A.ReceiverMobileEncrypt,A.ReceiverPhoneEncrypt,A.ReceiverAddressEncrypt"
            + ",A.ReceiverNameStringIndex,A.ReceiverMobileStringIndex,A.ReceiverPhoneStringIndex,A.ReceiverAddressStringIndex";

        /// <summary>
        /// 第一行第一列，无行时为 null
        /// </summary>
        public static object GetScalar(Database db, DbConnection conn, DbTransaction trans, string sql, Dictionary<string, string> parameters = null)
        {
            return DatabaseService.Scalar(db, conn, trans, sql, parameters);
        }

        /// <summary>
        /// 第一行第一列，无行时为 null
        /// </summary>
        public static object GetScalar(string sql, Dictionary<string, string> parameters = null)
        {
            return GetScalar(null, null, null, sql, parameters);
        }

        /// <summary>
        /// 执行查询，返回 DataSet
        /// </summary>
        public static DataSet GetTableBySql(Database db, DbConnection conn, DbTransaction trans, string sql)
        {
            return DatabaseService.Query(db, conn, trans, sql, null);
        }

        /// <summary>
        /// 执行查询，返回 DataSet
        /// </summary>
        public static DataSet GetTableBySql(string sql)
        {
            return GetTableBySql(null, null, null, sql);
        }

        /// <summary>
        /// SELECT fields FROM tableName WHERE 1=1 where（where 以 " AND " 开头）
        /// </summary>
        public static DataSet GetTableData(Database db, DbConnection conn, DbTransaction trans, string tableName, string fields, string where)
        {
            // The pieces are concatenated into the SQL as given, not passed as parameters, and
            // where is appended after "WHERE 1=1 ". For example, KS2_Customer, "SessionKey" and "
            // AND PlatformID=1" give SELECT SessionKey FROM KS2_Customer WHERE 1=1  AND
            // PlatformID=1.
            return GetTableBySql(db, conn, trans, "SELECT " + fields + " FROM " + tableName + " WHERE 1=1 " + where);
        }

        /// <summary>
        /// SELECT fields FROM tableName WHERE 1=1 where（where 以 " AND " 开头）
        /// </summary>
        public static DataSet GetTableData(string tableName, string fields, string where)
        {
            return GetTableData(null, null, null, tableName, fields, where);
        }

        /// <summary>
        /// 调用方订单（按 RetailOrderID）中属于给定平台（取自店铺 KS2_Customer）的行：OrderColumns 加 extraColumns
        /// </summary>
        /// <param name="extraColumns">以逗号开头的附加列，如 ",B.SessionKey"</param>
        internal static DataTable GetOrderRows(Database db, DbConnection conn, DbTransaction trans, DataTable retailOrderData, string extraColumns, params int[] platformIDs)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            List<string> names = new List<string>();
            // Each platform gets its own numbered parameter. For example, {2, 43} give
            // @PlatformID0=2 and @PlatformID1=43, and the clause IN (@PlatformID0,@PlatformID1).
            for (int i = 0; i < platformIDs.Length; i++)
            {
                parameters["PlatformID" + i] = platformIDs[i];
                names.Add("@PlatformID" + i);
            }

            // The inner join drops orders whose shop is missing from KS2_Customer, and unknown
            // RetailOrderIDs return nothing. So the result can have fewer rows than the caller's
            // table.
            string sql = "SELECT " + OrderColumns + extraColumns
                + " FROM KS2_RetailOrder A"
                + " INNER JOIN KS2_Customer B ON A.KSCustomer_ID=B.KSCustomer_ID"
                + " WHERE EXISTS(SELECT 1 FROM [{0}] CA WHERE CA.RetailOrderID=A.RetailOrderID)"
                + " AND B.PlatformID IN (" + string.Join(",", names) + ")";
            // Taking distinct RetailOrderID values means repeated IDs still yield one row per
            // order; a caller table without that column throws here.
            DataTable keys = retailOrderData.DefaultView.ToTable(true, "RetailOrderID");
            return DatabaseService.QueryByKeys(db, conn, trans, keys, parameters, sql).Tables[0];
        }
    }
}
