/*
 * Drives VIPMarketPlaceSafeController end to end against a fresh database. Shop inserts a platform
 * customer with a session key. Store encrypts receiver fields through the controller and writes
 * only the cipher and index columns, with "*" in the plain columns. Caller builds a table of
 * RetailOrderIDs with empty receiver fields for the decrypt calls to fill. A field that comes back
 * as "*" therefore shows that the stored plain value was used rather than a decrypted one.
 */
using System;
using System.Data;
using System.Linq;
using Torvoza.Kingshop.Api.VIPMarketPlaceSafe;
using Xunit;

namespace Torvoza.Kingshop.SafeController.Tests
{
    public class VIPMarketPlaceSafeControllerTests
    {
        private static readonly string[] ReceiverFields = { "ReceiverName", "ReceiverMobile", "ReceiverPhone", "ReceiverAddress" };

        /// <summary>
        /// Platform 35 is the default. The app key, secret and service URL are the same fixed
        /// values for every shop, so shops differ only by ID, platform and session key.
        /// </summary>
        private static void Shop(string ksCustomerID, string sessionKey, int platformID = 35)
        {
            TestDb.Execute("INSERT INTO KS2_Customer (KSCustomer_ID, PlatformID, SessionKey, KS2_VIPMarketPlaceAppKey, KS2_VIPMarketPlaceAppSecret, KS2_VIPMarketPlaceServiceUrl)"
                + " VALUES (@p0, @p1, @p2, 'vk', 'vs', 'https://vip.example/api')", ksCustomerID, platformID, sessionKey);
        }

        /// <summary>Encrypts {RetailOrderID, EOrderID, name, mobile, phone, address} through the controller and stores the orders (plain columns masked "*").</summary>
        private static DataTable Store(string ksCustomerID, string sessionKey, params string[][] orders)
        {
            // Each order array is {RetailOrderID, EOrderID, name, mobile, phone, address}; index 1
            // is left out here because the caller table has no EOrderID column, and it is only
            // used in the INSERT below.
            DataTable retailOrderData = TestDb.Orders(ReceiverFields, orders.Select(o => new object[] { o[0], o[2], o[3], o[4], o[5] }).ToArray());
            // The controller adds the Encrypt and StringIndex columns to retailOrderData in place;
            // the loop below reads them back by row position, which matches the order of the
            // orders argument.
            VIPMarketPlaceSafeController.EncryptReceiverInfo(sessionKey, retailOrderData);
            for (int i = 0; i < orders.Length; i++)
            {
                DataRow dr = retailOrderData.Rows[i];
                TestDb.Execute("INSERT INTO KS2_RetailOrder (RetailOrderID, KSCustomer_ID, EOrderID, ReceiverName, ReceiverMobile, ReceiverPhone, ReceiverAddress,"
                    + " ReceiverNameEncrypt, ReceiverMobileEncrypt, ReceiverPhoneEncrypt, ReceiverAddressEncrypt, ReceiverNameStringIndex, ReceiverMobileStringIndex)"
                    + " VALUES (@p0, @p1, @p2, '*', '*', '*', '*', @p3, @p4, @p5, @p6, @p7, @p8)",
                    orders[i][0], ksCustomerID, orders[i][1], dr["ReceiverNameEncrypt"], dr["ReceiverMobileEncrypt"], dr["ReceiverPhoneEncrypt"], dr["ReceiverAddressEncrypt"],
                    dr["ReceiverNameStringIndex"], dr["ReceiverMobileStringIndex"]);
            }
            return retailOrderData;
        }

        private static DataTable Caller(params string[] retailOrderIDs)
        {
            // Every receiver field starts as "", so any value found afterwards was filled in by
            // the controller.
            return TestDb.Orders(ReceiverFields, retailOrderIDs.Select(id => new object[] { id, "", "", "", "" }).ToArray());
        }

        private static void AssertRow(DataRow dr, params string[] values)
        {
            // Compares all four fields at once, in the order of ReceiverFields, as strings, so
            // DBNull reads as "".
            Assert.Equal(values, ReceiverFields.Select(f => dr[f].ToString()).ToArray());
        }

        [Fact]
        public void Decrypt_PlainAndConnectionOverloads_ReturnPlainText()
        {
            TestDb.Fresh();
            Shop("V1", "VK1");
            // R2 has an empty phone, so no phone cipher is stored and its decrypted phone falls
            // back to the stored "*".
            Store("V1", "VK1", new[] { "R1", "E1", "张三", "13800138000", "010-88886666", "北京市朝阳区建国路88号" },
                new[] { "R2", "E2", "李四", "13900139000", "", "上海市浦东新区世纪大道100号" });

            DataTable retailOrderData = Caller("R1", "R2");
            VIPMarketPlaceSafeController.DecryptDataTableReceiverInfo(retailOrderData);
            AssertRow(retailOrderData.Rows[0], "张三", "13800138000", "010-88886666", "北京市朝阳区建国路88号");
            AssertRow(retailOrderData.Rows[1], "李四", "13900139000", "*", "上海市浦东新区世纪大道100号");

            TestDb.InTransaction((db, conn, trans) =>
            {
                DataTable transactionData = Caller("R1");
                // With true as the second argument the address stays "" while the other three
                // fields are decrypted, as the assertion on the next line expects.
                VIPMarketPlaceSafeController.DecryptDataTableReceiverInfo(transactionData, true, db, conn, trans);
                AssertRow(transactionData.Rows[0], "张三", "13800138000", "010-88886666", "");
                // This overload returns a table instead of filling the caller's rows, so the test
                // reads the single row of the result.
                DataTable back = VIPMarketPlaceSafeController.DecryptReceiverInfo(Caller("R2"), db, conn, trans);
                Assert.Equal("李四", Assert.Single(back.Rows.Cast<DataRow>())["ReceiverName"]);
            });
        }

        [Fact]
        public void Encrypt_FillsCipherAndIndex_AndDecryptTurnsItBack()
        {
            TestDb.Fresh();
            Shop("V1", "VK1");
            DataTable encrypted = Store("V1", "VK1", new[] { "R1", "E1", "张三", "13800138000", "", "北京市朝阳区建国路88号" });
            DataRow dr = encrypted.Rows[0];
            // After encryption the plain name column is DBNull, while an empty phone keeps "" and
            // gets no cipher.
            Assert.Equal(DBNull.Value, dr["ReceiverName"]);
            Assert.Equal("", dr["ReceiverPhone"]);
            Assert.Equal(DBNull.Value, dr["ReceiverPhoneEncrypt"]);
            // The cipher has the form ~index~data~: a 16-character base64 index, then base64 data
            // of at least 44 characters.
            Assert.Matches("^~[A-Za-z0-9+/]{16}~[A-Za-z0-9+/=]{44,}~$", dr["ReceiverAddressEncrypt"].ToString());
            // An index computed on its own from the same name and mobile must equal the one stored
            // at encryption, which is what makes lookup by index work.
            orderSensitiveInfo stringIndex = VIPMarketPlaceSafeController.CalculateStringIndex(new orderSensitiveInfo { receiver_name = "张三", receiver_mobile = "13800138000" });
            Assert.Equal(stringIndex.receiver_name, dr["ReceiverNameStringIndex"]);
            Assert.Equal(stringIndex.receiver_mobile, dr["ReceiverMobileStringIndex"]);

            DataTable back = Caller("R1");
            VIPMarketPlaceSafeController.DecryptDataTableReceiverInfo(back);
            AssertRow(back.Rows[0], "张三", "13800138000", "*", "北京市朝阳区建国路88号");
        }

        [Fact]
        public void StringIndexAndCipherHelpers_FindStoredOrder()
        {
            TestDb.Fresh();
            // Shop V0 has a session key of a single space, which CalculateStringIndex passes over,
            // as the comment before that call says.
            Shop("V0", " ");
            Shop("V1", "VK1");
            DataTable encrypted = Store("V1", "VK1", new[] { "R1", "E1", "张三", "13800138000", "", "北京市" }, new[] { "R2", "E2", "李四", "13900139000", "", "上海市" });
            string cipher = encrypted.Rows[1]["ReceiverMobileEncrypt"].ToString();
            Assert.True(VIPMarketPlaceSafeController.isEncryptData(cipher));
            // The index is the part between the first and second "~", the same value stored in the
            // StringIndex column.
            Assert.Equal(cipher.Split('~')[1], VIPMarketPlaceSafeController.GetIndexData(cipher));
            // Three inputs that are not ciphers: plain digits, the same cipher with "#" in place
            // of "~", and null. isEncryptData gives false and GetIndexData gives "" for each.
            foreach (string notCipher in new[] { "13900139000", "#" + cipher.Trim('~').Replace('~', '#') + "#", null })
            {
                Assert.False(VIPMarketPlaceSafeController.isEncryptData(notCipher));
                Assert.Equal("", VIPMarketPlaceSafeController.GetIndexData(notCipher));
            }

            // the first shop with a session key answers; the blank-key shop V0 is passed over
            orderSensitiveInfo stringIndex = VIPMarketPlaceSafeController.CalculateStringIndex(new orderSensitiveInfo { receiver_mobile = "13900139000" }, "vk", "vs", "");
            Assert.Equal(VIPMarketPlaceSafeController.GetIndexData(cipher), stringIndex.receiver_mobile);
            // A mobile index computed from plain text finds the stored order R2, which is how a
            // search by phone number reaches an encrypted row.
            Assert.Equal("R2", TestDb.Scalar("SELECT RetailOrderID FROM KS2_RetailOrder WHERE ReceiverMobileStringIndex=@p0", stringIndex.receiver_mobile));

            // no shop of the platform with a session key: empty answer
            TestDb.Execute("UPDATE KS2_Customer SET SessionKey=NULL");
            // When no shop has a session key, receiver_mobile comes back null instead of an index.
            Assert.Null(VIPMarketPlaceSafeController.CalculateStringIndex(new orderSensitiveInfo { receiver_mobile = "13900139000" }).receiver_mobile);
        }

        [Fact]
        public void Batches_Of100_WithMoreOrders_AllEncryptedAndDecrypted()
        {
            TestDb.Fresh();
            Shop("V1", "VK1");
            // 205 orders make batches of 100, 100 and 5, so the last batch is partly filled.
            // Mobiles are "138" plus n padded to 8 digits, for example n=7 gives 13800000007.
            string[][] orders = Enumerable.Range(1, 205).Select(n => new[] { "R" + n, "E" + n, "收件人" + n, "138" + n.ToString("D8"), "", "地址" + n }).ToArray();
            DataTable encrypted = Store("V1", "VK1", orders);
            Assert.All(encrypted.Rows.Cast<DataRow>(), r => Assert.True(VIPMarketPlaceSafeController.isEncryptData(r["ReceiverNameEncrypt"].ToString())));

            DataTable retailOrderData = Caller(orders.Select(o => o[0]).ToArray());
            VIPMarketPlaceSafeController.DecryptDataTableReceiverInfo(retailOrderData);
            for (int i = 0; i < orders.Length; i++)
            {
                // Phone is empty for every order, so each decrypted row shows the stored "*"
                // there.
                AssertRow(retailOrderData.Rows[i], orders[i][2], orders[i][3], "*", orders[i][5]);
            }
        }

        [Fact]
        public void OldEOrderIDAndMergedEOrderIDs_DecryptTheOriginalOrdersCipher()
        {
            TestDb.Fresh();
            Shop("V1", "VK1");
            Store("V1", "VK1", new[] { "R1", "E1", "张三", "13800138000", "", "北京市" }, new[] { "R2", "E2-new", "李四", "13900139000", "", "上海市" },
                new[] { "R3", "E7,E1", "王五", "13700137000", "", "广州市" }, new[] { "R4", "E4-new", "赵六", "13600136000", "", "深圳市" });
            // R2 becomes an exchange order whose old number E1 belongs to R1; R4 gets an old
            // number E9 that no stored order has.
            TestDb.Execute("UPDATE KS2_RetailOrder SET OldEOrderID='E1', OrderType=1 WHERE RetailOrderID='R2'");
            TestDb.Execute("UPDATE KS2_RetailOrder SET OldEOrderID='E9', OrderType=1 WHERE RetailOrderID='R4'");

            DataTable back = VIPMarketPlaceSafeController.DecryptReceiverInfo(Caller("R2", "R3", "R4"), null, null, null);
            // Sorting by RetailOrderID puts R2, R3 and R4 at rows 0, 1 and 2, whatever order the
            // controller returns them in.
            DataRow[] rows = back.Rows.Cast<DataRow>().OrderBy(r => r["RetailOrderID"]).ToArray();
            // exchange (R2) and merged (R3) orders: the cipher of the original order E1
            Assert.Equal(new object[] { "张三", "E1" }, new[] { rows[0]["ReceiverName"], rows[0]["EOrderID"] });
            Assert.Equal(new object[] { "张三", "E1" }, new[] { rows[1]["ReceiverName"], rows[1]["EOrderID"] });
            // old number without a row of its own: the order's own cipher
            Assert.Equal(new object[] { "赵六", "E9" }, new[] { rows[2]["ReceiverName"], rows[2]["EOrderID"] });
        }

        [Fact]
        public void EarlyReturns_LeaveRowsAsTheyAre()
        {
            TestDb.Fresh();
            Shop("V1", "VK1");
            Shop("V2", "");
            // P1 is on platform 29, so its row R5 is outside the controller's platform and keeps
            // the caller's "d" values.
            Shop("P1", "VK1", 29);
            Store("V1", "VK1", new[] { "R1", "H100", "张三", "138", "", "北京市" }, new[] { "R2", "o200", "李四", "139", "", "上海市" }, new[] { "R3", "E3", "王五", "137", "", "广州市" });
            // V2's own session key is "", although its orders were encrypted with VK1.
            Store("V2", "VK1", new[] { "R4", "E4", "赵六", "136", "", "深圳市" });
            Store("P1", "VK1", new[] { "R5", "E5", "钱七", "135", "", "杭州市" });
            TestDb.Execute("UPDATE KS2_RetailOrder SET IsManual=1 WHERE RetailOrderID='R3'");

            // An empty caller table comes back with no rows.
            Assert.Empty(VIPMarketPlaceSafeController.DecryptReceiverInfo(Caller(), null, null, null).Rows);
            DataTable retailOrderData = TestDb.Orders(ReceiverFields, new object[] { "R1", "a", "a", "a", "a" }, new object[] { "R2", "a", "a", "a", "a" },
                new object[] { "R3", "a", "a", "a", "a" }, new object[] { "R4", "a", "a", "a", "a" }, new object[] { "R5", "d", "d", "d", "d" });
            VIPMarketPlaceSafeController.DecryptDataTableReceiverInfo(retailOrderData);
            // H/O-prefixed, manual and key-less orders keep the stored (masked) value; other platforms are not touched
            for (int i = 0; i < 4; i++)
            {
                AssertRow(retailOrderData.Rows[i], "*", "*", "*", "*");
            }
            AssertRow(retailOrderData.Rows[4], "d", "d", "d", "d");

            DataTable plain = TestDb.Orders(new[] { "ReceiverName" }, new object[] { "R9", "张三" });
            // With an empty session key the plain value is left in place, the Encrypt and
            // StringIndex columns are still added, and they stay empty.
            VIPMarketPlaceSafeController.EncryptReceiverInfo("", plain);
            Assert.Equal("张三", plain.Rows[0]["ReceiverName"]);
            Assert.True(plain.Columns.Contains("ReceiverAddressStringIndex"));
            Assert.Equal(DBNull.Value, plain.Rows[0]["ReceiverNameEncrypt"]);
        }

        [Fact]
        public void Decrypt_EmptyAnswerForWrongKey_FieldStays()
        {
            TestDb.Fresh();
            Shop("V1", "VK1");
            Store("V1", "VK1", new[] { "R1", "E1", "张三", "13800138000", "", "北京市" });
            // The stored ciphers were made with VK1, so decrypting with VK2 gives back nothing and
            // the stored "*" values stay.
            TestDb.Execute("UPDATE KS2_Customer SET SessionKey='VK2'");
            DataTable retailOrderData = Caller("R1");
            VIPMarketPlaceSafeController.DecryptDataTableReceiverInfo(retailOrderData);
            AssertRow(retailOrderData.Rows[0], "*", "*", "*", "*");
        }
    }
}
