/*
 * Looks up one platform's shops with their session-key columns: either every shop of the platform,
 * or only those tied to the caller's rows. Both public methods are identical entry points over
 * GetShops. GetShops always runs on a new connection of the default database, never inside a
 * caller transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Torvoza.Common.Dal;

namespace Torvoza.Kingshop.Dal.Safe
{
    /// <summary>
    /// 店铺与 SessionKey
    /// </summary>
    public class KS2_SafeLog
    {
        /// <summary>
        /// 平台的店铺（KSCustomer_ID、PlatformID、SessionKey、SessionKeyOverdue、IsOMSEncryption），供按店铺调用的第三方（中心）服务
        /// </summary>
        /// <param name="platformID">平台</param>
        /// <param name="retailOrderData">null 时为平台的全部店铺；否则为表中 KSCustomer_ID 的店铺及表中 RetailOrderID 订单所属的店铺</param>
        public DataTable GetKsCustomerSessionKeyByThird(int platformID, DataTable retailOrderData)
        {
            return GetShops(platformID, retailOrderData);
        }

        /// <summary>
        /// 平台店铺的 SessionKey（KSCustomer_ID、PlatformID、SessionKey、SessionKeyOverdue、IsOMSEncryption）
        /// </summary>
        /// <param name="platformID">平台</param>
        /// <param name="retailOrderData">null 时为平台的全部店铺；否则为表中 KSCustomer_ID 的店铺及表中 RetailOrderID 订单所属的店铺</param>
        public DataTable GetKsCustomerSessionKey(int platformID, DataTable retailOrderData)
        {
            return GetShops(platformID, retailOrderData);
        }

        private static DataTable GetShops(int platformID, DataTable retailOrderData)
        {
            string sql = "SELECT B.KSCustomer_ID,B.PlatformID,B.SessionKey,B.SessionKeyOverdue,B.IsOMSEncryption FROM KS2_Customer B WHERE B.PlatformID=@PlatformID";
            Dictionary<string, object> parameters = new Dictionary<string, object> { { "PlatformID", platformID } };
            // Only null means all shops of the platform. An empty table is not treated like null:
            // it goes down the key path below.
            if (retailOrderData == null)
            {
                return DatabaseService.Query(null, null, null, sql + " ORDER BY B.KSCustomer_ID", parameters).Tables[0];
            }

            // The shops are given directly (KSCustomer_ID, e.g. orders not stored yet) or through
            // stored orders (RetailOrderID); either column may be missing.
            DataTable keys = new DataTable();
            // A shop is matched either by a KSCustomer_ID given in a row or through the
            // KS2_RetailOrder row named by RetailOrderID. The outer query reads KS2_Customer only,
            // so a shop matched both ways, or by many rows, still appears once.
            keys.Columns.Add("KSCustomer_ID");
            keys.Columns.Add("RetailOrderID");
            bool hasKSCustomerID = retailOrderData.Columns.Contains("KSCustomer_ID");
            bool hasRetailOrderID = retailOrderData.Columns.Contains("RetailOrderID");
            foreach (DataRow row in retailOrderData.Rows)
            {
                // A missing column becomes DBNull in every row, so the key table always has both
                // columns the SQL refers to. A NULL never compares equal in SQL, so that side of
                // the OR matches nothing.
                keys.Rows.Add(hasKSCustomerID ? row["KSCustomer_ID"] : DBNull.Value, hasRetailOrderID ? row["RetailOrderID"] : DBNull.Value);
            }

            // The [{0}] placeholder is not formatted here; it goes to QueryByKeys as is, together
            // with the keys table.
            sql += " AND (EXISTS(SELECT 1 FROM [{0}] CA WHERE CA.KSCustomer_ID=B.KSCustomer_ID)"
                + " OR EXISTS(SELECT 1 FROM [{0}] CA INNER JOIN KS2_RetailOrder A ON A.RetailOrderID=CA.RetailOrderID WHERE A.KSCustomer_ID=B.KSCustomer_ID))"
                + " ORDER BY B.KSCustomer_ID";
            return DatabaseService.QueryByKeys(null, null, null, keys, parameters, sql).Tables[0];
        }
    }
}
