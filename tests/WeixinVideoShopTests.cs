/*
 * Checks WeixinVideoShop receiver decryption for platform 44. Stored orders carry masked values,
 * and the real receiver comes from the PlatformOrderStore stub, matched by order number and shop.
 * Each test resets the database, adds shop WX1, stores masked orders, registers what the platform
 * will answer, and then compares the four receiver fields of a caller table after decryption.
 */
using System.Data;
using System.Linq;
using PlatformStubs;
using Xunit;

namespace Torvoza.Kingshop.SafeController.Tests
{
    public class WeixinVideoShopTests
    {
        private static readonly string[] ReceiverFields = { "ReceiverName", "ReceiverMobile", "ReceiverPhone", "ReceiverAddress" };

        /// <summary>An order as stored: masked name/address, the (masked or virtual) mobile in ReceiverMobileEncrypt.</summary>
        private static void StoreOrder(string retailOrderID, string eOrderID, string name, string mobile, string address)
        {
            // ReceiverMobile itself is not inserted and ReceiverPhone is always ""; the mobile
            // lives only in ReceiverMobileEncrypt, even when it is plain.
            TestDb.Execute("INSERT INTO KS2_RetailOrder (RetailOrderID, KSCustomer_ID, EOrderID, ReceiverName, ReceiverPhone, ReceiverAddress, ReceiverMobileEncrypt)"
                + " VALUES (@p0, 'WX1', @p1, @p2, '', @p3, @p4)", retailOrderID, eOrderID, name, address, mobile);
        }

        private static void AddPlatformOrder(string orderNo, string name, string mobile, string address)
        {
            // Platform orders are registered under shop WX1; an entry under another shop does not
            // answer for WX1's orders, as the second test shows.
            PlatformOrderStore.Add(new PlatformOrder { PlatformID = 44, OrderNo = orderNo, KSCustomerID = "WX1", ReceiverName = name, ReceiverMobile = mobile, ReceiverPhone = "", ReceiverAddress = address });
        }

        private static DataTable Caller(params object[][] rows)
        {
            // Caller columns are RetailOrderID, PlatformID, then the four receiver fields, so each
            // row array has six values.
            return TestDb.Orders(new[] { "PlatformID" }.Concat(ReceiverFields).ToArray(), rows);
        }

        private static object[] ReceiverValues(DataTable dt, int rowIndex)
        {
            return ReceiverFields.Select(f => dt.Rows[rowIndex][f]).ToArray();
        }

        [Fact]
        public void Decrypt_PlainAndTransactionOverloads_GiveThePlatformsReceiver()
        {
            TestDb.Fresh();
            TestDb.Execute("INSERT INTO KS2_Customer (KSCustomer_ID, PlatformID) VALUES ('WX1', 44)");
            StoreOrder("R1", "WX1001", "张*", "138****8000", "北京市朝阳区****");
            AddPlatformOrder("WX1001", "张三", "13800138000", "北京市朝阳区建国路88号");
            object[] masked = { "R1", "44", "张*", "138****8000", "", "北京市朝阳区****" };

            DataTable orders = Caller(masked);
            // With true as the second argument only the name and mobile are replaced and the
            // address stays masked; passing false below replaces the address as well.
            WeixinVideoShop.DecryptDataTableReceiverInfo(orders, true, false, null);
            Assert.Equal(new object[] { "张三", "13800138000", "", "北京市朝阳区****" }, ReceiverValues(orders, 0));

            TestDb.InTransaction((db, conn, trans) =>
            {
                orders = Caller(masked);
                WeixinVideoShop.DecryptDataTableReceiverInfo(orders, false, false, null, db, conn, trans);
                Assert.Equal(new object[] { "张三", "13800138000", "", "北京市朝阳区建国路88号" }, ReceiverValues(orders, 0));
                Assert.Equal("张三", WeixinVideoShop.DecryptReceiverInfo(Caller(masked), false, null, db, conn, trans).Rows[0]["ReceiverName"]);
            });
            // isSensitive: no decryption, the stored (masked) values come back
            Assert.Equal("张*", WeixinVideoShop.DecryptReceiverInfo(Caller(masked), true, null).Rows[0]["ReceiverName"]);
        }

        [Fact]
        public void Decrypt_UnknownOrder_NextNumber_EditedReceiver_VirtualNumber_OtherPlatform()
        {
            TestDb.Fresh();
            TestDb.Execute("INSERT INTO KS2_Customer (KSCustomer_ID, PlatformID) VALUES ('WX1', 44)");
            StoreOrder("R1", "WX9999", "张*", "138****8000", "北京市****");
            StoreOrder("R2", "WX9999,WX2002", "李*", "139****9000", "上海市****");
            StoreOrder("R3", "WX3003", "王五", "13700137000", "广州市天河路1号");
            StoreOrder("R4", "WX9998", "赵*", "13812345678-1234", "深圳市****");
            AddPlatformOrder("WX2002", "李四", "13900139000", "上海市浦东新区1号");
            AddPlatformOrder("WX3003", "王老五", "13711112222", "广州市越秀区");
            // The platform does hold WX9999, but under shop WX2, so R1 of shop WX1 must not take
            // its receiver.
            PlatformOrderStore.Add(new PlatformOrder { PlatformID = 44, OrderNo = "WX9999", KSCustomerID = "WX2", ReceiverName = "别店" });

            DataTable orders = Caller(new object[] { "R1", "44", "张*", "138****8000", "", "北京市****" },
                new object[] { "R2", "44", "李*", "139****9000", "", "上海市****" },
                new object[] { "R3", "44", "王五", "13700137000", "", "广州市天河路1号" },
                new object[] { "R4", "44", "赵*", "", "", "深圳市****" });
            WeixinVideoShop.DecryptDataTableReceiverInfo(orders, false, false, null);
            // the platform holds no such order of this shop: unchanged
            Assert.Equal(new object[] { "张*", "138****8000", "", "北京市****" }, ReceiverValues(orders, 0));
            // comma-separated EOrderID: the next number is tried
            Assert.Equal(new object[] { "李四", "13900139000", "", "上海市浦东新区1号" }, ReceiverValues(orders, 1));
            // no masked field (buyer edited it): no call, the stored values stay
            Assert.Equal(new object[] { "王五", "13700137000", "", "广州市天河路1号" }, ReceiverValues(orders, 2));
            // mobile with extension, not decrypted: the extension is appended to name and address
            Assert.Equal(new object[] { "赵*[1234]", "13812345678-1234", "", "深圳市****[1234]" }, ReceiverValues(orders, 3));

            // Platform 39 is not this controller's platform, so the row is returned with "x"
            // untouched.
            DataTable other = Caller(new object[] { "R1", "39", "x", "", "", "" });
            WeixinVideoShop.DecryptDataTableReceiverInfo(other, false, false, null);
            Assert.Equal("x", other.Rows[0]["ReceiverName"]);
        }
    }
}
