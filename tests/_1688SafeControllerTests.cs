/*
 * Tests _1688SafeController's receiver decryption against a test database and an in-memory store
 * of platform orders. Shop resets the database and registers customer AL1 on platform 14. Order
 * stores a retail order whose receiver columns are masked, and Platform registers the platform's
 * plain receiver under an order number and caid. Caller builds the DataTable handed to the
 * controller, with one row per retail order ID, and Row reads its four receiver columns back for
 * comparison. Each test calls Shop before inserting orders, so every test starts from a reset
 * database.
 */
using System.Data;
using System.Linq;
using PlatformStubs;
using Xunit;

namespace Torvoza.Kingshop.SafeController.Tests
{
    public class _1688SafeControllerTests
    {
        /// <summary>
        /// These are the columns that Row compares and that Caller appends after PlatformID, and
        /// every expected array in the tests lists its values in this order.
        /// </summary>
        private static readonly string[] ReceiverFields = { "ReceiverName", "ReceiverMobile", "ReceiverPhone", "ReceiverAddress" };

        /// <summary>An order as stored: masked receiver, the 1688 caid in OAID.</summary>
        private static void Order(string retailOrderID, string eOrderID, string caid, string name, int manual = 0)
        {
            // Mobile, phone and address are always stored masked or empty. Only the name and
            // IsManualUpdateReceiverInfo vary, and the second test expects a manual value of 1 to
            // keep the stored receiver.
            TestDb.Execute("INSERT INTO KS2_RetailOrder (RetailOrderID, KSCustomer_ID, EOrderID, OAID, IsManualUpdateReceiverInfo, ReceiverName, ReceiverMobile, ReceiverPhone, ReceiverAddress)"
                + " VALUES (@p0, 'AL1', @p1, @p2, @p3, @p4, '138****0000', '', '浙江省****')", retailOrderID, eOrderID, caid, manual, name);
        }

        /// <summary>
        /// Every platform order gets the phone 0571-88886666, which is why each decrypted row
        /// expects that phone. The caid goes into Oaid, and A9999 under another caid stays
        /// unmatched, so a match needs both the number and the caid.
        /// </summary>
        private static void Platform(string orderNo, string caid, string name, string mobile, string address)
        {
            PlatformOrderStore.Add(new PlatformOrder { PlatformID = 14, OrderNo = orderNo, Oaid = caid, KSCustomerID = "AL1", ReceiverName = name, ReceiverMobile = mobile, ReceiverPhone = "0571-88886666", ReceiverAddress = address });
        }

        private static void Shop()
        {
            TestDb.Fresh();
            TestDb.Execute("INSERT INTO KS2_Customer (KSCustomer_ID, PlatformID) VALUES ('AL1', 14)");
        }

        /// <summary>
        /// Each row holds the retail order ID, the given platform ID and masked placeholders. For
        /// platform-14 rows the tests expect the stored values rather than x*, so a surviving x*
        /// shows that a row was not touched at all.
        /// </summary>
        private static DataTable Caller(string platformID, params string[] retailOrderIDs)
        {
            return TestDb.Orders(new[] { "PlatformID" }.Concat(ReceiverFields).ToArray(), retailOrderIDs.Select(r => new object[] { r, platformID, "x*", "138****0000", "", "浙江省****" }).ToArray());
        }

        private static object[] Row(DataTable retailOrderData, int rowIndex)
        {
            return ReceiverFields.Select(f => retailOrderData.Rows[rowIndex][f]).ToArray();
        }

        [Fact]
        public void Decrypt_PlainAndTransactionOverloads_GiveThePlatformsReceiver()
        {
            Shop();
            Order("R1", "A1001", "caid1", "张*");
            Platform("A1001", "caid1", "张三", "13800138000", "浙江省杭州市西湖区文三路1号");
            object[] plain = { "张三", "13800138000", "0571-88886666", "浙江省杭州市西湖区文三路1号" };

            DataTable orders = Caller("14", "R1");
            _1688SafeController.DecryptDataTableReceiverInfo(orders);
            Assert.Equal(plain, Row(orders, 0));

            // Repeats the checks through the overloads that take db, conn and trans, which must
            // give the same receiver as the plain overloads.
            TestDb.InTransaction((db, conn, trans) =>
            {
                orders = Caller("14", "R1");
                _1688SafeController.DecryptDataTableReceiverInfo(orders, db, conn, trans);
                Assert.Equal(plain, Row(orders, 0));
                Assert.Equal(plain, Row(_1688SafeController.DecryptReceiverInfo(Caller("14", "R1"), db, conn, trans), 0));
            });
            Assert.Equal(plain, Row(_1688SafeController.DecryptReceiverInfo(Caller("14", "R1")), 0));
        }

        [Fact]
        public void Decrypt_UnknownOrder_NextNumber_ManualReceiver_PlatformColumn()
        {
            Shop();
            Order("R1", "A9999", "caid1", "张*");
            Order("R2", "A9999,A2002", "caid2", "李*");
            Order("R3", "A3003", "caid3", "王*", manual: 1);
            Order("R4", "A4004", "caid4", "赵*");
            Platform("A9999", "other", "别单", "13000000000", "别单地址");
            Platform("A2002", "caid2", "李四", "13900139000", "浙江省宁波市1号");
            Platform("A3003", "caid3", "王五", "13700137000", "浙江省温州市2号");
            Platform("A4004", "caid4", "赵六", "13600136000", "浙江省嘉兴市3号");

            DataTable orders = Caller("14", "R1", "R2", "R3");
            // R4 is added as a platform-39 row. Its stored order would match A4004, yet the
            // expected result keeps the empty caller values, so rows are filtered by PlatformID.
            orders.Rows.Add("R4", "39", "赵*", "", "", "");
            _1688SafeController.DecryptDataTableReceiverInfo(orders);
            // the platform holds no order with this number and caid: unchanged
            Assert.Equal(new object[] { "张*", "138****0000", "", "浙江省****" }, Row(orders, 0));
            // comma-separated EOrderID: the next number is tried
            Assert.Equal(new object[] { "李四", "13900139000", "0571-88886666", "浙江省宁波市1号" }, Row(orders, 1));
            // receiver updated by hand: not asked, the stored values stay
            Assert.Equal(new object[] { "王*", "138****0000", "", "浙江省****" }, Row(orders, 2));
            // a row of another platform in the table is left alone
            Assert.Equal(new object[] { "赵*", "", "", "" }, Row(orders, 3));

            // only other platforms: nothing happens; no PlatformID column: every row counts as 1688
            DataTable other = Caller("39", "R4");
            _1688SafeController.DecryptDataTableReceiverInfo(other);
            Assert.Equal("x*", other.Rows[0]["ReceiverName"]);
            // Only ReceiverName is present here. R4 is treated as a 1688 row and matched to A4004
            // through caid4, so its name becomes 赵六.
            DataTable noColumn = TestDb.Orders(new[] { "ReceiverName" }, new object[] { "R4", "" });
            _1688SafeController.DecryptDataTableReceiverInfo(noColumn);
            Assert.Equal("赵六", noColumn.Rows[0]["ReceiverName"]);

            // district and town, answered apart from the address, stand before it
            Order("R5", "A5005", "caid5", "钱*");
            // This order carries no name or mobile. The expected address is the area, town and
            // address joined in that order: 西湖区 + 文新街道 + 文三路1号.
            PlatformOrderStore.Add(new PlatformOrder { PlatformID = 14, OrderNo = "A5005", Oaid = "caid5", KSCustomerID = "AL1", ReceiverAddress = "文三路1号", ReceiverArea = "西湖区", ReceiverTown = "文新街道" });
            DataTable withArea = Caller("14", "R5");
            _1688SafeController.DecryptDataTableReceiverInfo(withArea);
            Assert.Equal("西湖区文新街道文三路1号", withArea.Rows[0]["ReceiverAddress"]);
        }
    }
}
