/*
 * Fetches stored orders of platform IDs 2 and 43, 29, and 35 from the caller's RetailOrderID list,
 * each joined with the shop columns its platform needs. All order queries go through
 * Tool.GetOrderRows. The short overloads pass null db/conn/trans, so they run outside any caller
 * transaction. GetKsCustomerSessionKey instead asks KS2_SafeLog for the shops of platforms 2 and
 * 43 and combines the two tables.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Kingshop.Dal.Safe;
using Torvoza.Kingshop.NewDal;

namespace Torvoza.Kingshop.Dal.JDSafe
{
    /// <summary>
    /// 京东/抖音、拼多多、唯品会MP 订单加密信息
    /// </summary>
    public class KS2_JDSafe
    {
        /// <summary>
        /// 调用方订单中京东（2）、抖音（43）订单的加密信息及店铺的 SessionKey、AppKey、AppSecret、SellerNo、KS2_JDAlwaysDecryptMobile
        /// </summary>
        /// <param name="retailOrderData">订单（键列 RetailOrderID）</param>
        public DataTable GetOrderEncryptInfo(DataTable retailOrderData)
        {
            return GetOrderEncryptInfo(retailOrderData, null, null, null);
        }

        /// <summary>
        /// 同上，在调用方的连接与事务上
        /// </summary>
        public DataTable GetOrderEncryptInfo(DataTable retailOrderData, Database db, DbConnection conn, DbTransaction trans)
        {
            // Both IDs go into one IN list, so a mixed table returns rows of both platforms in one
            // query, and orders of any other platform are dropped. The extra column list starts
            // with a comma because it is appended right after OrderColumns.
            return Tool.GetOrderRows(db, conn, trans, retailOrderData,
                ",B.SessionKey,B.AppKey,B.AppSecret,B.SellerNo,B.KS2_JDAlwaysDecryptMobile", 2, 43);
        }

        /// <summary>
        /// 京东、抖音店铺的 SessionKey（见 KS2_SafeLog.GetKsCustomerSessionKey）
        /// </summary>
        /// <param name="retailOrderData">带 KSCustomer_ID 和/或 RetailOrderID 的订单</param>
        public DataTable GetKsCustomerSessionKey(DataTable retailOrderData)
        {
            KS2_SafeLog safeLog = new KS2_SafeLog();
            // This makes one query per platform. Each shop has a single PlatformID, so the two
            // results don't overlap. Merge appends the platform 43 rows after the platform 2 rows,
            // so the result is ordered by platform first and by KSCustomer_ID within each
            // platform.
            DataTable result = safeLog.GetKsCustomerSessionKey(2, retailOrderData);
            result.Merge(safeLog.GetKsCustomerSessionKey(43, retailOrderData));
            return result;
        }

        /// <summary>
        /// 调用方订单中拼多多（29）订单的加密信息及店铺的 SessionKey、KS2_PDDNewServiceUrl
        /// </summary>
        /// <param name="retailOrderData">订单（键列 RetailOrderID）</param>
        public DataTable GetOrderEncryptInfoPDD(DataTable retailOrderData)
        {
            return GetOrderEncryptInfoPDD(retailOrderData, null, null, null);
        }

        /// <summary>
        /// 同上，在调用方的连接与事务上
        /// </summary>
        public DataTable GetOrderEncryptInfoPDD(DataTable retailOrderData, Database db, DbConnection conn, DbTransaction trans)
        {
            // Only SessionKey and the service URL are added here; there are no AppKey/AppSecret
            // columns, unlike the 2/43 query.
            return Tool.GetOrderRows(db, conn, trans, retailOrderData, ",B.SessionKey,B.KS2_PDDNewServiceUrl", 29);
        }

        /// <summary>
        /// 调用方订单中唯品会MP（35）订单的加密信息及店铺的 SessionKey 与 KS2_VIPMarketPlaceAppKey/AppSecret/ServiceUrl
        /// </summary>
        /// <param name="retailOrderData">订单（键列 RetailOrderID）</param>
        public DataTable GetOrderEncryptInfoVIPMP(DataTable retailOrderData)
        {
            return GetOrderEncryptInfoVIPMP(retailOrderData, null, null, null);
        }

        /// <summary>
        /// 同上，在调用方的连接与事务上
        /// </summary>
        public DataTable GetOrderEncryptInfoVIPMP(DataTable retailOrderData, Database db, DbConnection conn, DbTransaction trans)
        {
            return Tool.GetOrderRows(db, conn, trans, retailOrderData,
                ",B.SessionKey,B.KS2_VIPMarketPlaceAppKey,B.KS2_VIPMarketPlaceAppSecret,B.KS2_VIPMarketPlaceServiceUrl", 35);
        }
    }
}
