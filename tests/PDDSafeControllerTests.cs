/*
 * Tests PDDSafeController for platform 29 shops against a fresh test database: encryption of
 * receiver fields, decryption of stored orders, string indexes, the ciphertext shape helpers,
 * order lookup and the WMS push. The Store helper encrypts rows through the controller itself and
 * writes them with the plain columns masked as "*". Later decrypt calls therefore start from the
 * Caller's empty rows and must fill every field from the database. Calls to the platform are
 * checked through the entries PlatformOrderStore.Received holds under "pdd.waybill.type.report"
 * and "wms.order.send", read back by Reports and Pushes. DoSendWms failures are checked in a log
 * file whose path OwnLog sets through KINGSHOP_LOG.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using PlatformStubs;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Api.PDDARK;
using Torvoza.Kingshop.Api.PDDSafe;
using Xunit;

namespace Torvoza.Kingshop.SafeController.Tests
{
    public class PDDSafeControllerTests
    {
        private static readonly string[] ReceiverFields = { "ReceiverName", "ReceiverMobile", "ReceiverPhone", "ReceiverAddress" };

        /// <summary>
        /// The platform is 29 unless told otherwise. SellerNo is "nick-" plus the shop id, and the
        /// WMS push later carries it as shop_nick.
        /// </summary>
        private static void Shop(string ksCustomerID, string sessionKey, int platformID = 29)
        {
            TestDb.Execute("INSERT INTO KS2_Customer (KSCustomer_ID, PlatformID, SessionKey, SellerNo) VALUES (@p0, @p1, @p2, @p3)", ksCustomerID, platformID, sessionKey, "nick-" + ksCustomerID);
        }

        /// <summary>Encrypts {RetailOrderID, EOrderID, name, mobile, phone, address} through the controller and stores the orders (plain columns masked "*").</summary>
        private static DataTable Store(string ksCustomerID, string sessionKey, params string[][] orders)
        {
            // Each order is {RetailOrderID, EOrderID, name, mobile, phone, address}. The EOrderID
            // is left out of the table and only written to the database below.
            DataTable retailOrderData = TestDb.Orders(ReceiverFields, orders.Select(o => new object[] { o[0], o[2], o[3], o[4], o[5] }).ToArray());
            // Encrypts in place: non-empty plain fields are cleared to DBNull and the Encrypt and
            // StringIndex columns are filled, while an empty field keeps "" and gets no
            // ciphertext, as the Encrypt test shows.
            PDDSafeController.EncryptReceiverInfo(sessionKey, retailOrderData);
            for (int i = 0; i < orders.Length; i++)
            {
                DataRow dr = retailOrderData.Rows[i];
                // Rows are written in the same order as the orders array, so row i of the table
                // and orders[i] describe the same order.
                TestDb.Execute("INSERT INTO KS2_RetailOrder (RetailOrderID, KSCustomer_ID, EOrderID, ReceiverName, ReceiverMobile, ReceiverPhone, ReceiverAddress,"
                    + " ReceiverNameEncrypt, ReceiverMobileEncrypt, ReceiverPhoneEncrypt, ReceiverAddressEncrypt, ReceiverNameStringIndex, ReceiverMobileStringIndex,"
                    + " ReceiverPhoneStringIndex, ReceiverAddressStringIndex) VALUES (@p0, @p1, @p2, '*', '*', '*', '*', @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10)",
                    orders[i][0], ksCustomerID, orders[i][1], dr["ReceiverNameEncrypt"], dr["ReceiverMobileEncrypt"], dr["ReceiverPhoneEncrypt"], dr["ReceiverAddressEncrypt"],
                    dr["ReceiverNameStringIndex"], dr["ReceiverMobileStringIndex"], dr["ReceiverPhoneStringIndex"], dr["ReceiverAddressStringIndex"]);
            }
            return retailOrderData;
        }

        private static DataTable Caller(params string[] retailOrderIDs)
        {
            // The rows carry only the retail id and empty fields, so any value that appears after
            // a call must come from the database.
            return TestDb.Orders(ReceiverFields, retailOrderIDs.Select(id => new object[] { id, "", "", "", "" }).ToArray());
        }

        private static void AssertRow(DataRow dr, params string[] values)
        {
            Assert.Equal(values, ReceiverFields.Select(f => dr[f].ToString()).ToArray());
        }

        private static List<(List<string> orders, int type, string key)> Reports()
        {
            // Each report value is a tuple of platform order numbers, a type and the session key
            // used.
            return PlatformOrderStore.Received.Where(a => a.Key == "pdd.waybill.type.report").Select(a => ((List<string>, int, string))a.Value).ToList();
        }

        private static List<WmsOrderSendRequest.Wms_order_send_request> Pushes()
        {
            return PlatformOrderStore.Received.Where(a => a.Key == "wms.order.send").Select(a => ((WmsOrderSendRequest)a.Value).wms_order_send_request).ToList();
        }

        private static string OwnLog()
        {
            // A unique temp file for each test, so each test reads only its own log lines.
            string logPath = Path.Combine(Path.GetTempPath(), "pdd-test-" + Guid.NewGuid().ToString("N") + ".log");
            Environment.SetEnvironmentVariable("KINGSHOP_LOG", logPath);
            return logPath;
        }

        [Fact]
        public void Decrypt_PlainAndConnectionOverloads_ReturnPlainText()
        {
            TestDb.Fresh();
            Shop("S1", "K1");
            Store("S1", "K1", new[] { "R1", "E1", "张三", "13800138000", "010-88886666", "北京市朝阳区建国路88号" },
                new[] { "R2", "E2", "李四", "13900139000", "", "上海市浦东新区世纪大道100号" });

            DataTable retailOrderData = Caller("R1", "R2");
            PDDSafeController.DecryptDataTableReceiverInfo(retailOrderData);
            AssertRow(retailOrderData.Rows[0], "张三", "13800138000", "010-88886666", "北京市朝阳区建国路88号");
            // R2's phone was empty, so no ciphertext was stored and the masked "*" from the
            // database stays.
            AssertRow(retailOrderData.Rows[1], "李四", "13900139000", "*", "上海市浦东新区世纪大道100号");
            // Both orders go into one report, in row order, with type 99 and the shop's session
            // key.
            var report = Assert.Single(Reports());
            Assert.Equal(new[] { "E1", "E2" }, report.orders);
            Assert.Equal(99, report.type);
            Assert.Equal("K1", report.key);

            TestDb.InTransaction((db, conn, trans) =>
            {
                DataTable transactionData = Caller("R1");
                // With the flag true the address is not processed, so it keeps the caller's empty
                // value.
                PDDSafeController.DecryptDataTableReceiverInfo(transactionData, true, db, conn, trans);
                AssertRow(transactionData.Rows[0], "张三", "13800138000", "010-88886666", "");
                DataTable back = PDDSafeController.DecryptReceiverInfo(Caller("R2"), db, conn, trans);
                Assert.Equal("李四", Assert.Single(back.Rows.Cast<DataRow>())["ReceiverName"]);
            });
        }

        [Fact]
        public void Encrypt_FillsCipherAndIndex_AndDecryptTurnsItBack()
        {
            TestDb.Fresh();
            Shop("S1", "K1");
            DataTable retailOrderData = Store("S1", "K1", new[] { "R1", "E1", "张三", "13800138000", "", "北京市朝阳区建国路88号" });
            DataRow dr = retailOrderData.Rows[0];
            // After encryption the plain name is DBNull, and the empty phone stays "" with a
            // DBNull ciphertext.
            Assert.Equal(DBNull.Value, dr["ReceiverName"]);
            Assert.Equal("", dr["ReceiverPhone"]);
            Assert.Equal(DBNull.Value, dr["ReceiverPhoneEncrypt"]);
            // The name ciphertext is '#', a 16-character index, '#', a base64 body of at least 44
            // characters, then "#1##". The mobile uses the same layout with '$'.
            Assert.Matches("^#[A-Za-z0-9+/]{16}#[A-Za-z0-9+/=]{44,}#1##$", dr["ReceiverNameEncrypt"].ToString());
            Assert.Matches("^\\$[A-Za-z0-9+/]{16}\\$[A-Za-z0-9+/=]{44,}\\$1\\$\\$$", dr["ReceiverMobileEncrypt"].ToString());
            // The address ciphertext begins with its stored StringIndex.
            Assert.StartsWith(dr["ReceiverAddressStringIndex"].ToString(), dr["ReceiverAddressEncrypt"].ToString());
            // Indexes computed from the plain values must equal the ones encryption stored; that
            // equality is what lets a search find an order by its index.
            orderSensitiveInfo index = PDDSafeController.CalculateStringIndex(new orderSensitiveInfo { receiver_name = "张三", receiver_mobile = "13800138000" });
            Assert.Equal(index.receiver_name, dr["ReceiverNameStringIndex"]);
            Assert.Equal(index.receiver_mobile, dr["ReceiverMobileStringIndex"]);

            DataTable back = Caller("R1");
            PDDSafeController.DecryptDataTableReceiverInfo(back);
            AssertRow(back.Rows[0], "张三", "13800138000", "*", "北京市朝阳区建国路88号");
        }

        [Fact]
        public void CalculateStringIndex_FindsStoredOrderByItsIndex()
        {
            TestDb.Fresh();
            Shop("S1", "K1");
            Store("S1", "K1", new[] { "R1", "E1", "张三", "13800138000", "", "北京市" }, new[] { "R2", "E2", "李四", "13900139000", "", "上海市" });
            // Only mobile and address are given, and each computed index selects R2 from the
            // stored rows. The name index comes back null or empty.
            orderSensitiveInfo query = PDDSafeController.CalculateStringIndex(new orderSensitiveInfo { receiver_mobile = "13900139000", receiver_address = "上海市" });
            Assert.Equal("R2", TestDb.Scalar("SELECT RetailOrderID FROM KS2_RetailOrder WHERE ReceiverMobileStringIndex=@p0", query.receiver_mobile));
            Assert.Equal("R2", TestDb.Scalar("SELECT RetailOrderID FROM KS2_RetailOrder WHERE ReceiverAddressStringIndex=@p0", query.receiver_address));
            Assert.True(string.IsNullOrEmpty(query.receiver_name));
        }

        [Fact]
        public void CipherShapeHelpers_ReadEncryptedValue()
        {
            TestDb.Fresh();
            DataTable retailOrderData = TestDb.Orders(new[] { "ReceiverName", "ReceiverMobile" }, new object[] { "R1", "张三", "13800138000" });
            PDDSafeController.EncryptReceiverInfo("K1", retailOrderData);
            string name = retailOrderData.Rows[0]["ReceiverNameEncrypt"].ToString();
            string mobile = retailOrderData.Rows[0]["ReceiverMobileEncrypt"].ToString();
            // "#idx#body#1##" splits on '#' into "", index, body, "1", "", "", so parts[1] is the
            // index segment and parts[2] the encrypted body.
            string[] parts = name.Split('#');
            Assert.True(PDDSafeController.isEncryptData(name));
            Assert.True(PDDSafeController.isEncryptData(mobile));
            // For the name, GetIndexData with 1 returns the index with its '#' delimiters. For the
            // mobile, GetIndexData with 0 equals the stored StringIndex.
            Assert.Equal("#" + parts[1] + "#", PDDSafeController.GetIndexData(name, 1));
            Assert.Equal(retailOrderData.Rows[0]["ReceiverMobileStringIndex"], PDDSafeController.GetIndexData(mobile, 0));
            // GetEncryptData with 1 gives the index segment, and with 0 the encrypted body.
            Assert.Equal(parts[1], PDDSafeController.GetEncryptData(name, 1));
            Assert.Equal(parts[2], PDDSafeController.GetEncryptData(name, 0));
        }

        [Fact]
        public void CipherShapes_FollowTheRules()
        {
            TestDb.Fresh();
            // The index takes no session key, while the sealed body does.
            string index = PlatformCipher.Index("pdd", "张三");
            string cipher = PlatformCipher.Seal("pdd", "K1", "张三");
            // three segments with doubled final delimiter, '#' and '$'
            Assert.True(PDDSafeController.isEncryptData("#" + index + "#" + cipher + "#1##"));
            Assert.True(PDDSafeController.isEncryptData("$" + index + "$" + cipher + "$1$$"));
            Assert.Equal("$" + index + "$", PDDSafeController.GetIndexData("$" + index + "$" + cipher + "$1$$", 0));
            // two segments: accepted, but no index
            Assert.True(PDDSafeController.isEncryptData("#" + cipher + "#1#"));
            Assert.Equal("", PDDSafeController.GetIndexData("#" + cipher + "#1#", 1));
            // '~' form: long part first, index is the bare second segment
            Assert.True(PDDSafeController.isEncryptData("~" + cipher + "~" + index + "~1~~"));
            Assert.Equal(index, PDDSafeController.GetIndexData("~" + cipher + "~" + index + "~1~~", 1));
            Assert.False(PDDSafeController.isEncryptData("~" + index + "~" + cipher + "~1~~"));
            // too short, mismatched ends, non-numeric tail, plain (non-base64) body, null
            foreach (string bad in new[] { "#" + index + "#1##", "#" + index + "#" + cipher + "#1#$", "#" + index + "#" + cipher + "#x##", "#" + string.Concat(Enumerable.Repeat("北京市朝阳区", 8)) + "#1#", null })
            {
                // Each rejected value, null included, also yields an empty index rather than an
                // exception.
                Assert.False(PDDSafeController.isEncryptData(bad));
                Assert.Equal("", PDDSafeController.GetIndexData(bad, 1));
            }
        }

        [Fact]
        public void DoSendWms_PushesCipherGoodsAndCustomerId_AndSavesSendIndex()
        {
            TestDb.Fresh();
            // The SystemCustomerID option stored with an empty shop id supplies the push's
            // customerId.
            TestDb.Execute("INSERT INTO KS2_Options (KSCustomer_ID, [Key], [Data]) VALUES ('', 'SystemCustomerID', 'C100')");
            Shop("S1", "K1");
            DataTable retailOrderData = Store("S1", "K1", new[] { "R1", "E1", "张三", "13800138000", "010-88886666", "北京市朝阳区建国路88号" },
                new[] { "R2", "E2", "李四", "13900139000", "", "上海市" }, new[] { "R3", "E3", "王五", "13700137000", "", "广州市" });
            // Only R1 gets a warehouse, an amount and a region, so the first push can be checked
            // field by field.
            TestDb.Execute("UPDATE KS2_RetailOrder SET Warehouse_No='W1', PaymentAmount=88, ReceiverState='北京', ReceiverCity='北京市' WHERE RetailOrderID='R1'");
            // Goods are inserted for all three orders, so the test can see that each push carries
            // only its own order's lines.
            TestDb.Execute("INSERT INTO KS2_RetailOrderGoods (RetailOrderID, BarCode, Quantity, DiscountPrice) VALUES ('R1','B1',2,10), ('R1','B2',1,5), ('R2','B3',1,1), ('R3','B4',3,2)");

            PDDSafeController.DoSendWms(Caller("R1"));
            var request = Assert.Single(Pushes());
            // Expected in order: retail id, platform order number, platform 29 as text, seller
            // nick, warehouse, warehouse type "2", payment amount, session key and the option
            // value C100.
            Assert.Equal(new object[] { "R1", "E1", "29", "nick-S1", "W1", "2", 88, "K1", "C100" },
                new object[] { request.delivery_order_code, request.source_order_code, request.source_platform_code, request.shop_nick, request.warehouse_code, request.warehouse_type, request.total_amount, request.token, request.customerId });
            DataRow dr = retailOrderData.Rows[0];
            // The receiver fields are pushed as the stored ciphertext, not as plain text.
            Assert.Equal(new[] { dr["ReceiverNameEncrypt"], dr["ReceiverMobileEncrypt"], dr["ReceiverPhoneEncrypt"], dr["ReceiverAddressEncrypt"] },
                new object[] { request.receiverInfo.name, request.receiverInfo.mobile, request.receiverInfo.phone, request.receiverInfo.address.detail });
            Assert.Equal("北京", request.receiverInfo.address.province);
            // The lines are sorted so the comparison does not depend on the order they are pushed
            // in.
            Assert.Equal(new[] { "B1:2", "B2:1" }, request.order_line_list.Select(l => l.item_id + ":" + l.item_quantity).OrderBy(x => x).ToArray());
            // The push also sends one report for the pushed order's platform number.
            Assert.Equal(new[] { "E1" }, Assert.Single(Reports()).orders);
            // The push stores the order's four string indexes in KS2_RetailOrderSendIndex. The
            // expected and actual arrays both list name, phone, mobile, address in the same order.
            DataTable sendIndex = TestDb.Query("SELECT * FROM KS2_RetailOrderSendIndex");
            Assert.Equal(new[] { "R1", dr["ReceiverNameStringIndex"], dr["ReceiverPhoneStringIndex"], dr["ReceiverMobileStringIndex"], dr["ReceiverAddressStringIndex"] },
                new[] { sendIndex.Rows[0]["RetailOrderID"], sendIndex.Rows[0]["ReceiverNameStringIndex"], sendIndex.Rows[0]["ReceiverPhoneStringIndex"], sendIndex.Rows[0]["ReceiverMobileStringIndex"], sendIndex.Rows[0]["ReceiverAddressStringIndex"] });

            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                // The connection overload is called once without and once with a transaction, and
                // each call adds one push and one send-index row.
                PDDSafeController.DoSendWms(Caller("R2"), db, conn);
                using (DbTransaction trans = conn.BeginTransaction())
                {
                    PDDSafeController.DoSendWms(Caller("R3"), db, conn, trans);
                    trans.Commit();
                }
            }
            Assert.Equal(new[] { "R1", "R2", "R3" }, Pushes().Select(p => p.delivery_order_code).ToArray());
            Assert.Equal("B4", Pushes()[2].order_line_list.Single().item_id);
            // There is one send-index row for each of the three pushes.
            Assert.Equal(3L, TestDb.Scalar("SELECT COUNT(*) FROM KS2_RetailOrderSendIndex"));
        }

        [Fact]
        public void DoSendWms_NoSystemCustomerIdSkips_FailedAnswerIsLoggedWithoutToken()
        {
            TestDb.Fresh();
            string log = OwnLog();
            // A recognisable session key, so the log can be searched for it.
            Shop("S1", "K1-secret");
            Store("S1", "K1-secret", new[] { "R1", "E1", "张三", "13800138000", "", "北京市" });
            // No SystemCustomerID option exists yet: nothing is pushed, the log names the missing
            // setting and no send index is written.
            PDDSafeController.DoSendWms(Caller("R1"));
            Assert.Empty(PlatformOrderStore.Received);
            Assert.Contains("未设置公司编号", File.ReadAllText(log));
            Assert.Equal(0L, TestDb.Scalar("SELECT COUNT(*) FROM KS2_RetailOrderSendIndex"));

            // no goods lines: order_line_list (10th required field) is missing
            TestDb.Execute("INSERT INTO KS2_Options (KSCustomer_ID, [Key], [Data]) VALUES (NULL, 'SystemCustomerID', 'C100')");
            // The option now has a NULL shop id and is still found. R1 has no goods rows, so the
            // push goes out with an empty line list and the answer fails.
            PDDSafeController.DoSendWms(Caller("R1"));
            Assert.Empty(Assert.Single(Pushes()).order_line_list);
            string text = File.ReadAllText(log);
            Assert.Contains("PDD推送WMS失败", text);
            Assert.Contains("missing required field: order_line_list", text);
            // The failure is logged without the session key.
            Assert.DoesNotContain("K1-secret", text);
            // The send index is written even though the answer failed.
            Assert.Equal("R1", TestDb.Scalar("SELECT RetailOrderID FROM KS2_RetailOrderSendIndex"));
        }

        [Fact]
        public void GetOrderInfo_BothOverloads_GiveCipherOrPlainPerOrder()
        {
            TestDb.Fresh();
            Shop("S1", "K1");
            DataTable encrypted = Store("S1", "K1", new[] { "R1", "E1", "张三", "13800138000", "", "北京市" });
            // R2 is written directly, with plain fields and no ciphertext.
            TestDb.Execute("INSERT INTO KS2_RetailOrder (RetailOrderID, KSCustomer_ID, EOrderID, ReceiverName, ReceiverMobile, ReceiverAddress) VALUES ('R2','S1','E2','李四','139','上海市')");

            DataTable retailOrderData = TestDb.Orders(new string[0], new object[] { "R1" }, new object[] { "R2" });
            // GetOrderInfo fills and returns the same table instance it was given.
            Assert.Same(retailOrderData, PDDSafeController.GetOrderInfo(retailOrderData));
            // R1's fields get the stored ciphertext, not plain text. Its phone has no ciphertext,
            // so it gets the stored "*".
            Assert.Equal(encrypted.Rows[0]["ReceiverNameEncrypt"], retailOrderData.Rows[0]["ReceiverName"]);
            Assert.Equal(encrypted.Rows[0]["ReceiverMobileEncrypt"], retailOrderData.Rows[0]["ReceiverMobile"]);
            Assert.Equal("*", retailOrderData.Rows[0]["ReceiverPhone"]);
            // R2 has no ciphertext, so its stored plain values come through. Its phone was never
            // written, so it reads as empty.
            AssertRow(retailOrderData.Rows[1], "李四", "139", "", "上海市");

            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                // The caller's "x" values are replaced by the stored ones, and the transaction
                // argument may be null.
                DataTable orderInfo = PDDSafeController.GetOrderInfo(TestDb.Orders(ReceiverFields, new object[] { "R2", "x", "x", "x", "x" }), db, conn, null);
                AssertRow(orderInfo.Rows[0], "李四", "139", "", "上海市");
            }
        }

        [Fact]
        public void Batches_Of20_WithMoreOrders_AllEncryptedAndDecrypted()
        {
            TestDb.Fresh();
            Shop("S1", "K1");
            // 45 orders whose mobile is "138" plus the number padded to eight digits; for example,
            // order 7 gives "13800000007".
            string[][] orders = Enumerable.Range(1, 45).Select(n => new[] { "R" + n, "E" + n, "收件人" + n, "138" + n.ToString("D8"), "", "地址" + n }).ToArray();
            DataTable encrypted = Store("S1", "K1", orders);
            Assert.All(encrypted.Rows.Cast<DataRow>(), r => Assert.True(PDDSafeController.isEncryptData(r["ReceiverNameEncrypt"].ToString())));

            DataTable retailOrderData = Caller(orders.Select(o => o[0]).ToArray());
            PDDSafeController.DecryptDataTableReceiverInfo(retailOrderData);
            // Decrypting 45 orders sends three reports of 20, 20 and 5 platform numbers in row
            // order, so E45 is the last number of the last report.
            Assert.Equal(new[] { 20, 20, 5 }, Reports().Select(r => r.orders.Count).ToArray());
            Assert.Equal("E45", Reports()[2].orders.Last());
            for (int i = 0; i < 45; i++)
            {
                AssertRow(retailOrderData.Rows[i], orders[i][2], orders[i][3], "*", orders[i][5]);
            }
        }

        [Fact]
        public void OldEOrderIDAndMergedEOrderIDs_UsedForDecryptAndPush()
        {
            TestDb.Fresh();
            TestDb.Execute("INSERT INTO KS2_Options (KSCustomer_ID, [Key], [Data]) VALUES ('', 'SystemCustomerID', 'C100')");
            Shop("S1", "K1");
            // R3 is a merged order listing E7, which has no stored row, and E1, which is R1.
            DataTable encrypted = Store("S1", "K1", new[] { "R1", "E1", "张三", "13800138000", "", "北京市" },
                new[] { "R2", "E2-new", "李四", "13900139000", "", "上海市" }, new[] { "R3", "E7,E1", "王五", "13700137000", "", "广州市" });
            // R2 becomes an exchange order whose old platform number is E9.
            TestDb.Execute("UPDATE KS2_RetailOrder SET OldEOrderID='E9', OrderType=1 WHERE RetailOrderID='R2'");
            TestDb.Execute("INSERT INTO KS2_RetailOrderGoods (RetailOrderID, BarCode, Quantity, DiscountPrice) VALUES ('R2','B1',1,1), ('R3','B1',1,1)");

            DataTable retailOrderData = Caller("R2", "R3");
            PDDSafeController.DecryptDataTableReceiverInfo(retailOrderData);
            // exchange order: its own cipher, reported under the old platform number
            AssertRow(retailOrderData.Rows[0], "李四", "13900139000", "*", "上海市");
            // merged order: the first listed number with its own row (E1 -> R1) supplies the cipher
            AssertRow(retailOrderData.Rows[1], "张三", "13800138000", "*", "北京市");
            // One report covers both rows: the exchange under its old number E9, and the merged
            // order under E1.
            Assert.Equal(new[] { "E9", "E1" }, Assert.Single(Reports()).orders);

            PDDSafeController.DoSendWms(Caller("R2", "R3"));
            var push = Pushes();
            // The push uses the same numbers as source_order_code and sends R1's ciphertext for
            // the merged order.
            Assert.Equal(new[] { "E9", "E1" }, push.Select(p => p.source_order_code).ToArray());
            Assert.Equal(encrypted.Rows[0]["ReceiverNameEncrypt"], push[1].receiverInfo.name);
        }

        [Fact]
        public void EarlyReturns_LeaveRowsAsTheyAre()
        {
            TestDb.Fresh();
            Shop("S1", "K1");
            // S2 has an empty session key, and J1 belongs to platform 2.
            Shop("S2", "", 29);
            Shop("J1", "K1", 2);
            Store("S1", "K1", new[] { "R1", "E1", "张三", "13800138000", "", "北京市" }, new[] { "R2", "O-manual", "李四", "139", "", "上海市" },
                new[] { "R3", "E3", "王五", "137", "", "广州市" });
            Store("S2", "K1", new[] { "R4", "E4", "赵六", "136", "", "深圳市" });
            Store("J1", "K1", new[] { "R5", "E5", "钱七", "135", "", "杭州市" });
            TestDb.Execute("UPDATE KS2_RetailOrder SET IsManual=1 WHERE RetailOrderID='R3'");

            // An empty table comes back empty even with no database, connection or transaction.
            Assert.Empty(PDDSafeController.DecryptReceiverInfo(Caller(), null, null, null).Rows);
            DataTable retailOrderData = TestDb.Orders(ReceiverFields, new object[] { "R2", "a", "a", "a", "a" }, new object[] { "R3", "b", "b", "b", "b" },
                new object[] { "R4", "c", "c", "c", "c" }, new object[] { "R5", "d", "d", "d", "d" });
            PDDSafeController.DecryptDataTableReceiverInfo(retailOrderData);
            // O-prefixed, manual and key-less orders keep the stored (masked) value; other platforms are not touched
            foreach (int rowIndex in new[] { 0, 1, 2 })
            {
                AssertRow(retailOrderData.Rows[rowIndex], "*", "*", "*", "*");
            }
            // The platform 2 order keeps the caller's values.
            AssertRow(retailOrderData.Rows[3], "d", "d", "d", "d");
            // None of the skipped rows produces a report.
            Assert.Empty(Reports());

            DataTable plain = TestDb.Orders(new[] { "ReceiverName" }, new object[] { "R9", "张三" });
            // A blank session key leaves the plain value in place and adds a DBNull ciphertext
            // column.
            PDDSafeController.EncryptReceiverInfo(" ", plain);
            Assert.Equal("张三", plain.Rows[0]["ReceiverName"]);
            Assert.Equal(DBNull.Value, plain.Rows[0]["ReceiverNameEncrypt"]);
        }

        [Fact]
        public void Decrypt_EmptyAnswerForWrongKey_FieldStays()
        {
            TestDb.Fresh();
            Shop("S1", "K1");
            Store("S1", "K1", new[] { "R1", "E1", "张三", "13800138000", "", "北京市" });
            // The shop key changes after the orders were encrypted under K1, so the stored
            // ciphertext no longer opens.
            TestDb.Execute("UPDATE KS2_Customer SET SessionKey='K2' WHERE KSCustomer_ID='S1'");
            DataTable retailOrderData = Caller("R1");
            PDDSafeController.DecryptDataTableReceiverInfo(retailOrderData);
            // The empty answer keeps the stored masked values, and the report still carries the
            // current key, K2.
            AssertRow(retailOrderData.Rows[0], "*", "*", "*", "*");
            Assert.Equal("K2", Assert.Single(Reports()).key);
        }
    }
}
