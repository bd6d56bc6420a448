/*
 * Returns stored Taobao orders (platform ID 1) from the caller's RetailOrderID list via
 * Tool.GetOrderRows. Each row carries the shop's session columns and the buyer's plain and
 * encrypted fields.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// 淘宝/天猫订单加密信息
    /// </summary>
    public class KS2_TaoBaoSafe
    {
        /// <summary>
        /// 调用方订单中淘宝（PlatformID 1）订单的加密收件人/买家信息及店铺的 SessionKey、SellerNo、SessionKeyOverdue、IsOMSEncryption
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
            // Shop columns come from B and buyer columns from A. Both lists start with a comma so
            // they append to OrderColumns.
            return Tool.GetOrderRows(db, conn, trans, retailOrderData,
                ",B.SessionKey,B.SellerNo,B.SessionKeyOverdue,B.IsOMSEncryption"
                + ",A.BuyerNo,A.BuyerAlipayNo,A.BuyerEmail,A.BuyerNoEncrypt,A.BuyerAlipayNoEncrypt,A.BuyerEmailEncrypt", 1);
        }
    }
}
