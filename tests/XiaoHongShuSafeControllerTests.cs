/*
 * Checks how the XiaoHongShu controller decrypts receiver data from a database rebuilt for each
 * test. Store writes masked plain columns plus ciphertext sealed under the shop id. Caller builds
 * the caller's order table with empty receiver columns, and the controller is expected to fill
 * them from the stored ciphertext. Each test calls TestDb.Fresh first, so shops and orders from
 * earlier tests cannot affect the result. The tests cover every decrypt overload with and without
 * a transaction, the access-token path for a single order, the index helpers, exchange and merged
 * orders, and the rows that must be left as they are.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using PlatformStubs;
using Torvoza.Kingshop.Api.XiaoHongShuSafe;
using Torvoza.Kingshop.Entity.XiaoHongShu;
using Xunit;

namespace Torvoza.Kingshop.SafeController.Tests
{
    public class XiaoHongShuSafeControllerTests
    {
        /// <summary>
        /// Column order shared by Caller and AssertRow, so the values passed to AssertRow are
        /// always name, mobile, phone, address in that order.
        /// </summary>
        private static readonly string[] ReceiverFields = { "ReceiverName", "ReceiverMobile", "ReceiverPhone", "ReceiverAddress" };
        /// <summary>
        /// One parameter dictionary reused by every call that takes one.
        /// </summary>
        private static readonly Dictionary<string, object> Para = new Dictionary<string, object> { { "ACTIONTYPE", "1" }, { "appUserId", "u1" } };

        /// <summary>
        /// Builds ciphertext as "#index#sealed#": the search index of the plain text, then the text
        /// sealed under key. For stored orders the key is the shop id; for SingOrderDesensitise it
        /// is the access token. IsEncryptData rejects the value once text follows the last '#' or
        /// the separators change.
        /// </summary>
        private static string Cipher(string key, string plainText)
        {
            return "#" + PlatformCipher.Index("XiaoHongShu", plainText) + "#" + PlatformCipher.Seal("XiaoHongShu", key, plainText) + "#";
        }

        /// <summary>Stores {RetailOrderID, EOrderID, name, mobile, phone, address} of the shop as XiaoHongShu ciphertext keyed by the shop id (plain columns masked "*").</summary>
        private static void Store(string ksCustomerID, int platformID, params string[][] orders)
        {
            // INSERT OR IGNORE lets Store run several times for the same shop without a
            // duplicate-key failure; the platform id of the first insert is the one kept.
            TestDb.Execute("INSERT OR IGNORE INTO KS2_Customer (KSCustomer_ID, PlatformID) VALUES (@p0, @p1)", ksCustomerID, platformID);
            foreach (string[] order in orders)
            {
                // Skip(2) drops RetailOrderID and EOrderID, so encrypted[0..3] line up with name,
                // mobile, phone, address. An empty value is stored as NULL ciphertext, which is
                // why such a field later reads back as the mask "*".
                string[] encrypted = order.Skip(2).Select(v => v == "" ? null : Cipher(ksCustomerID, v)).ToArray();
                // ReceiverNameStringIndex gets the index segment of the name ciphertext;
                // CalculateStringIndex must later produce the same value from the plain name.
                TestDb.Execute("INSERT INTO KS2_RetailOrder (RetailOrderID, KSCustomer_ID, EOrderID, ReceiverName, ReceiverMobile, ReceiverPhone, ReceiverAddress,"
                    + " ReceiverNameEncrypt, ReceiverMobileEncrypt, ReceiverPhoneEncrypt, ReceiverAddressEncrypt, ReceiverNameStringIndex)"
                    + " VALUES (@p0, @p1, @p2, '*', '*', '*', '*', @p3, @p4, @p5, @p6, @p7)",
                    order[0], ksCustomerID, order[1], encrypted[0], encrypted[1], encrypted[2], encrypted[3], XiaoHongShuSafeController.GetIndexData(encrypted[0]));
            }
        }

        /// <summary>
        /// Every id becomes {id, "", "", "", ""}, so any receiver value present after decryption
        /// was written by the controller.
        /// </summary>
        private static DataTable Caller(params string[] retailOrderIDs)
        {
            return TestDb.Orders(ReceiverFields, retailOrderIDs.Select(id => new object[] { id, "", "", "", "" }).ToArray());
        }

        private static void AssertRow(DataRow dr, params string[] values)
        {
            // Compares the four fields as strings in ReceiverFields order; an empty string and
            // DBNull both read as "".
            Assert.Equal(values, ReceiverFields.Select(f => dr[f].ToString()).ToArray());
        }

        [Fact]
        public void Decrypt_AllOverloads_ReturnPlainText()
        {
            TestDb.Fresh();
            // R2 has no phone, so its phone ciphertext is NULL and the expected decrypted phone is
            // the stored mask "*".
            Store("X1", 23, new[] { "R1", "P1", "张三", "13800138000", "010-88886666", "北京市朝阳区建国路88号" }, new[] { "R2", "P2", "李四", "13900139000", "", "上海市" });

            DataTable retailOrderData = Caller("R1", "R2");
            // This overload fills the passed table in place instead of returning one; false here
            // means the address is included.
            XiaoHongShuSafeController.DecryptDataTableReceiverInfo(retailOrderData, false, true, Para);
            AssertRow(retailOrderData.Rows[0], "张三", "13800138000", "010-88886666", "北京市朝阳区建国路88号");
            AssertRow(retailOrderData.Rows[1], "李四", "13900139000", "*", "上海市");
            Assert.Equal("李四", XiaoHongShuSafeController.DecryptReceiverInfo(Caller("R2"), false, null).Rows[0]["ReceiverName"]);
            // a receiver changed by hand is decrypted under its RetailOrderID
            Store("X1", 23, new[] { "R3", "P3", "王五", "13700137000", "", "广州市" });
            // The manual-update flag alone does not stop decryption, unlike IsManual in
            // EarlyReturns_AndWrongKey_LeaveRowsAsTheyAre.
            TestDb.Execute("UPDATE KS2_RetailOrder SET IsManualUpdateReceiverInfo=1 WHERE RetailOrderID='R3'");
            Assert.Equal("王五", XiaoHongShuSafeController.DecryptReceiverInfo(Caller("R3"), false, null).Rows[0]["ReceiverName"]);

            TestDb.InTransaction((db, conn, trans) =>
            {
                DataTable noAddressData = Caller("R1");
                // With true as the first flag the address is left out, so it stays "" while the
                // other three fields decrypt; db, conn and trans make the lookup run inside the
                // open transaction.
                XiaoHongShuSafeController.DecryptDataTableReceiverInfo(noAddressData, true, true, Para, db, conn, trans);
                AssertRow(noAddressData.Rows[0], "张三", "13800138000", "010-88886666", "");
                // This overload still returns the address when given true, so its flag does not
                // mean the same as the first flag of DecryptDataTableReceiverInfo; Assert.Single
                // also checks that exactly one row comes back.
                DataTable back = XiaoHongShuSafeController.DecryptReceiverInfo(Caller("R2"), true, Para, db, conn, trans);
                Assert.Equal("上海市", Assert.Single(back.Rows.Cast<DataRow>())["ReceiverAddress"]);
            });
        }

        [Fact]
        public void SingOrderDesensitise_DecryptsWithAccessToken_WrongTokenGivesNothing()
        {
            TestDb.Fresh();
            // Name and address are sealed under the access token "AT1" rather than a shop id; the
            // phone is a masked plain value, not ciphertext.
            OrderDetail orderDetail = new OrderDetail
            {
                package_id = "P1",
                receiver_name = Cipher("AT1", "张三"),
                receiver_phone = "138****8000",
                receiver_address = Cipher("AT1", "北京市朝阳区建国路88号")
            };
            OrderDetail plain = XiaoHongShuSafeController.SingOrderDesensitise("app", "secret", "AT1", orderDetail, Para);
            Assert.Equal("张三", plain.receiver_name);
            Assert.Equal("北京市朝阳区建国路88号", plain.receiver_address);
            // The masked phone is not in cipher form and comes back null instead of keeping the
            // mask.
            Assert.Null(plain.receiver_phone);

            // A different token cannot open the AT1 ciphertext; the fields come back null rather
            // than raising an error.
            OrderDetail none = XiaoHongShuSafeController.SingOrderDesensitise("app", "secret", "AT2", orderDetail, Para);
            Assert.Null(none.receiver_name);
            Assert.Null(none.receiver_address);
        }

        [Fact]
        public void StringIndexAndCipherHelpers_FindStoredOrder()
        {
            TestDb.Fresh();
            Store("X1", 23, new[] { "R1", "P1", "张三", "13800138000", "", "北京市" }, new[] { "R2", "P2", "李四", "13900139000", "", "上海市" });
            DataTable shops = TestDb.Query("SELECT KSCustomer_ID FROM KS2_Customer");
            // Given only the plain name and the shop list, CalculateStringIndex must produce the
            // same index Store wrote for R2; fields left null in the query stay null.
            orderSensitiveInfo queryInfo = XiaoHongShuSafeController.CalculateStringIndex(new orderSensitiveInfo { ReceiverName = "李四" }, shops);
            Assert.Equal("R2", TestDb.Scalar("SELECT RetailOrderID FROM KS2_RetailOrder WHERE ReceiverNameStringIndex=@p0", queryInfo.ReceiverName));
            Assert.Null(queryInfo.ReceiverMobile);

            string cipher = Cipher("X1", "李四");
            Assert.True(XiaoHongShuSafeController.IsEncryptData(cipher));
            // GetIndexData returns the first '#'-separated segment, the search index.
            Assert.Equal(cipher.Split('#')[1], XiaoHongShuSafeController.GetIndexData(cipher));
            // Plain text, text after the closing '#', changed separators and null must all be
            // rejected.
            foreach (string bad in new[] { "李四", cipher + "1##", cipher.Replace('#', '~'), null })
            {
                Assert.False(XiaoHongShuSafeController.IsEncryptData(bad));
            }
            // GetIndexData also takes values that are not full ciphertext: "#abc#def" gives the
            // segment after the leading '#', a value without '#' comes back unchanged, and null
            // stays null.
            Assert.Equal("abc", XiaoHongShuSafeController.GetIndexData("#abc#def"));
            Assert.Equal("abc", XiaoHongShuSafeController.GetIndexData("abc"));
            Assert.Null(XiaoHongShuSafeController.GetIndexData(null));
        }

        [Fact]
        public void OldEOrderIDAndMergedEOrderIDs_DecryptTheOriginalOrdersCipher()
        {
            TestDb.Fresh();
            // R3's EOrderID lists two packages, P7 and P1; R2 and R4 get new numbers and are
            // linked to P1 below.
            Store("X1", 23, new[] { "R1", "P1", "张三", "13800138000", "", "北京市" }, new[] { "R2", "P2-new", "李四", "13900139000", "", "上海市" },
                new[] { "R3", "P7,P1", "王五", "13700137000", "", "广州市" }, new[] { "R4", "P4-new", "赵六", "13600136000", "", "深圳市" });
            // exchange order of P1 (OrderType 1: 整单退款转货单); R4 has an old number but is no exchange order
            TestDb.Execute("UPDATE KS2_RetailOrder SET OldEOrderID='P1,P5', OrderType=1 WHERE RetailOrderID='R2'");
            // R4 has the same old number as R2 but OrderType 0, so it must keep its own values.
            TestDb.Execute("UPDATE KS2_RetailOrder SET OldEOrderID='P1', OrderType=0 WHERE RetailOrderID='R4'");

            // Expected: R2, an exchange order whose old number is P1, and R3, a merged order whose
            // list contains P1, both report R1's name and EOrderID P1; R4 keeps its own. The
            // result rows come in no fixed order, hence the sort.
            DataTable back = XiaoHongShuSafeController.DecryptReceiverInfo(Caller("R2", "R3", "R4"), true, Para);
            DataRow[] rows = back.Rows.Cast<DataRow>().OrderBy(r => r["RetailOrderID"]).ToArray();
            Assert.Equal(new object[] { "张三", "P1" }, new[] { rows[0]["ReceiverName"], rows[0]["EOrderID"] });
            Assert.Equal(new object[] { "张三", "P1" }, new[] { rows[1]["ReceiverName"], rows[1]["EOrderID"] });
            Assert.Equal(new object[] { "赵六", "P4-new" }, new[] { rows[2]["ReceiverName"], rows[2]["EOrderID"] });
        }

        [Fact]
        public void EarlyReturns_AndWrongKey_LeaveRowsAsTheyAre()
        {
            TestDb.Fresh();
            // R1's EOrderID starts with 'H', no order row exists for R3's packages P8 and P9, and
            // R5 belongs to shop K1 on platform 39.
            Store("X1", 23, new[] { "R1", "H100", "张三", "138", "", "北京市" }, new[] { "R2", "P2", "李四", "139", "", "上海市" },
                new[] { "R3", "P8,P9", "王五", "137", "", "广州市" }, new[] { "R6", "P6", "孙八", "133", "", "南京市" });
            Store("K1", 39, new[] { "R5", "P5", "钱七", "135", "", "杭州市" });
            TestDb.Execute("UPDATE KS2_RetailOrder SET IsManual=1 WHERE RetailOrderID='R2'");
            // R6 holds ciphertext of another shop: the platform answers empty fields
            TestDb.Execute("UPDATE KS2_RetailOrder SET ReceiverNameEncrypt=@p0 WHERE RetailOrderID='R6'", Cipher("X2", "孙八"));

            // An empty input table gives an empty result without error.
            Assert.Empty(XiaoHongShuSafeController.DecryptReceiverInfo(Caller(), true, Para).Rows);
            // The row's PlatformID column says 39, so the controller leaves it alone and "a"
            // survives.
            DataTable otherPlatformOrders = TestDb.Orders(new[] { "PlatformID", "ReceiverName" }, new object[] { "R2", "39", "a" });
            XiaoHongShuSafeController.DecryptDataTableReceiverInfo(otherPlatformOrders, false, true, Para);
            Assert.Equal("a", otherPlatformOrders.Rows[0]["ReceiverName"]);

            // Every caller value is non-empty. Below, rows R1 to R3 end as the stored mask "*"
            // instead of "a", while R5 of the platform-39 shop keeps "d".
            DataTable retailOrderData = TestDb.Orders(ReceiverFields, new object[] { "R1", "a", "a", "a", "a" }, new object[] { "R2", "a", "a", "a", "a" },
                new object[] { "R3", "a", "a", "a", "a" }, new object[] { "R5", "d", "d", "d", "d" }, new object[] { "R6", "a", "a", "a", "a" });
            XiaoHongShuSafeController.DecryptDataTableReceiverInfo(retailOrderData, false, true, Para);
            // H-prefixed, manual and merged orders without a sub-order row keep the stored (masked) value; other platforms are not touched
            for (int i = 0; i < 3; i++)
            {
                AssertRow(retailOrderData.Rows[i], "*", "*", "*", "*");
            }
            AssertRow(retailOrderData.Rows[3], "d", "d", "d", "d");
            // Only R6's name was replaced with another shop's cipher. Mobile and address still
            // decrypt; the name and the phone, which has no ciphertext, end as "*".
            AssertRow(retailOrderData.Rows[4], "*", "133", "*", "南京市");
        }
    }
}
