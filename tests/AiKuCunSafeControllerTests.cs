/*
 * Tests how AiKuCunSafeController turns stored AiKuCun ciphertext back into receiver values in a
 * caller's DataTable, and how it computes search indexes and recognizes ciphertext. Each test
 * starts with Shop, which registers shop AKC1 under PlatformID 30. Order then writes a
 * KS2_RetailOrder row whose plain columns are masked and whose Encrypt columns hold ciphertext
 * built by Cipher. Caller builds the table handed to the controller, with the receiver values
 * empty, so any receiver value seen afterwards came from decryption. Row assertions compare whole
 * ItemArrays, so they depend on the column order RetailOrderID, PlatformID, then ReceiverFields.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using PlatformStubs;
using Torvoza.Kingshop.Api.AiKuCunSafe;
using Xunit;

namespace Torvoza.Kingshop.SafeController.Tests
{
    public class AiKuCunSafeControllerTests
    {
        /// <summary>
        /// Order of the receiver columns after RetailOrderID and PlatformID in every Caller table;
        /// the ItemArray assertions depend on it.
        /// </summary>
        private static readonly string[] ReceiverFields = { "ReceiverName", "ReceiverMobile", "ReceiverPhone", "ReceiverAddress" };

        /// <summary>
        /// Builds ciphertext in the "#index#sealed#" shape: the AiKuCun search index of the plain
        /// text, then its seal under the shop id. "#a#b#" splits into "", a, b, "", so
        /// Split('#')[1] yields the index.
        /// </summary>
        private static string Cipher(string ksCustomerID, string plainText)
        {
            return "#" + PlatformCipher.Index("AiKuCun", plainText) + "#" + PlatformCipher.Seal("AiKuCun", ksCustomerID, plainText) + "#";
        }

        /// <summary>An AiKuCun order: ciphertext of the name/mobile/address (sealed under sealShop) and masked plain columns.</summary>
        private static void Order(string retailOrderID, string eOrderID, string name, string mobile, string address, int status = 1, int orderType = 0, string oldEOrderID = null, string sealShop = "AKC1")
        {
            // The row always belongs to shop AKC1, but its ciphertext is sealed under sealShop, so
            // another sealShop gives a row the shop's key cannot open. ReceiverPhone gets no
            // Encrypt value, and the assertions expect the phone to stay empty.
            TestDb.Execute("INSERT INTO KS2_RetailOrder (RetailOrderID, KSCustomer_ID, EOrderID, OldEOrderID, OrderType, OrderStatusID, ReceiverName, ReceiverMobile, ReceiverPhone, ReceiverAddress,"
                + " ReceiverNameEncrypt, ReceiverMobileEncrypt, ReceiverAddressEncrypt) VALUES (@p0, 'AKC1', @p1, @p2, @p3, @p4, '*', '***', '', '**', @p5, @p6, @p7)",
                retailOrderID, eOrderID, oldEOrderID, orderType, status, Cipher(sealShop, name), Cipher(sealShop, mobile), Cipher(sealShop, address));
        }

        private static DataTable Caller(params string[] retailOrderIDs)
        {
            // Each row is RetailOrderID, PlatformID "30" and four empty receiver values, in the
            // column order of ReceiverFields.
            return TestDb.Orders(new[] { "PlatformID" }.Concat(ReceiverFields).ToArray(), retailOrderIDs.Select(r => new object[] { r, "30", "", "", "", "" }).ToArray());
        }

        private static void Shop()
        {
            TestDb.Fresh();
            // AKC1 is registered under PlatformID 30, the platform that every Caller row carries.
            TestDb.Execute("INSERT INTO KS2_Customer (KSCustomer_ID, PlatformID) VALUES ('AKC1', 30)");
        }

        [Fact]
        public void Decrypt_PlainAndTransactionOverloads_GiveThePlainReceiver()
        {
            Shop();
            Order("R1", "1001", "张三", "13800138000", "北京市朝阳区建国路88号");

            DataTable orders = Caller("R1");
            // With the second argument true, name and mobile are decrypted while the caller's
            // "kept" address is left as is; the call below with false overwrites the address too.
            orders.Rows[0]["ReceiverAddress"] = "kept";
            AiKuCunSafeController.DecryptDataTableReceiverInfo(orders, true, null);
            Assert.Equal(new object[] { "R1", "30", "张三", "13800138000", "", "kept" }, orders.Rows[0].ItemArray);

            // The same decryptions run through the overloads that take the database, connection
            // and transaction handed out by InTransaction.
            TestDb.InTransaction((db, conn, trans) =>
            {
                orders = Caller("R1");
                AiKuCunSafeController.DecryptDataTableReceiverInfo(orders, false, new Dictionary<string, object>(), db, conn, trans);
                Assert.Equal("北京市朝阳区建国路88号", orders.Rows[0]["ReceiverAddress"]);
                DataTable result = AiKuCunSafeController.DecryptReceiverInfo(Caller("R1"), null, db, conn, trans);
                Assert.Equal("13800138000", result.Rows[0]["ReceiverMobile"]);
            });
            Assert.Equal("张三", AiKuCunSafeController.DecryptReceiverInfo(Caller("R1"), null).Rows[0]["ReceiverName"]);

            // a receiver changed by hand is decrypted under its RetailOrderID
            Order("R2", "1002", "李四", "13900139000", "上海市");
            TestDb.Execute("UPDATE KS2_RetailOrder SET IsManualUpdateReceiverInfo=1 WHERE RetailOrderID='R2'");
            Assert.Equal("李四", AiKuCunSafeController.DecryptReceiverInfo(Caller("R2"), null).Rows[0]["ReceiverName"]);
        }

        [Fact]
        public void Decrypt_MoreThanOneBatchOfTwenty_AllRowsDecrypted()
        {
            Shop();
            // 45 orders make two full batches of twenty and a last batch of five, so the short
            // tail batch is checked too.
            string[] retailOrderIDs = Enumerable.Range(1, 45).Select(i => "R" + i).ToArray();
            foreach (string retailOrderID in retailOrderIDs)
            {
                // Every order gets its own values: R7 gets EOrderID E7 and mobile 13800000007,
                // four padded digits after the 1380000 head. A row decrypted from the wrong order
                // therefore fails.
                Order(retailOrderID, "E" + retailOrderID.Substring(1), "姓名" + retailOrderID, "1380000" + retailOrderID.Substring(1).PadLeft(4, '0'), "地址" + retailOrderID);
            }
            DataTable orders = Caller(retailOrderIDs);
            AiKuCunSafeController.DecryptDataTableReceiverInfo(orders, false, null);
            foreach (DataRow row in orders.Rows)
            {
                string retailOrderID = row["RetailOrderID"].ToString();
                Assert.Equal("姓名" + retailOrderID, row["ReceiverName"]);
                Assert.Equal("1380000" + retailOrderID.Substring(1).PadLeft(4, '0'), row["ReceiverMobile"]);
                Assert.Equal("地址" + retailOrderID, row["ReceiverAddress"]);
            }
        }

        [Fact]
        public void Decrypt_OldEOrderID_CompletedSkip_NextNumber_EmptyAnswer_OtherPlatform()
        {
            Shop();
            // 整单退款转货单 (OrderType 1): the receiver of the original order 9001 (first of OldEOrderID) is decrypted
            Order("R0", "9001", "原收件人", "13911112222", "原地址1号");
            Order("R1", "2001", "转单收件人", "13933334444", "转单地址", orderType: 1, oldEOrderID: "9001,9002");
            // a completed order is not decrypted; "3001,3002": 3001 is completed, so the next number 3002 is used
            Order("R2", "3001", "完成收件人", "13955556666", "完成地址", status: 8);
            Order("R3", "3001,3002", "本单收件人", "13977778888", "本单地址");
            Order("R4", "3002", "下一单收件人", "13799990000", "下一单地址");
            // ciphertext the platform cannot open for this shop: empty answer, stored values stay
            Order("R5", "5001", "别店收件人", "13600001111", "别店地址", sealShop: "OTHER");

            // R0 and R4 are not in the caller table; they only supply the ciphertext reached
            // through R1's OldEOrderID and R3's second order number. Rows come back in the order
            // R1, R2, R3, R5.
            DataTable orders = Caller("R1", "R2", "R3", "R5");
            AiKuCunSafeController.DecryptDataTableReceiverInfo(orders, false, null);
            Assert.Equal(new object[] { "R1", "30", "原收件人", "13911112222", "", "原地址1号" }, orders.Rows[0].ItemArray);
            // R2 and R5 keep the masked values that Order wrote.
            Assert.Equal(new object[] { "R2", "30", "*", "***", "", "**" }, orders.Rows[1].ItemArray);
            Assert.Equal(new object[] { "R3", "30", "下一单收件人", "13799990000", "", "下一单地址" }, orders.Rows[2].ItemArray);
            Assert.Equal(new object[] { "R5", "30", "*", "***", "", "**" }, orders.Rows[3].ItemArray);

            // a table whose rows are all of another platform is left alone
            DataTable otherPlatformOrders = TestDb.Orders(new[] { "PlatformID", "ReceiverName" }, new object[] { "R1", "39", "x" });
            AiKuCunSafeController.DecryptDataTableReceiverInfo(otherPlatformOrders, false, null);
            Assert.Equal("x", otherPlatformOrders.Rows[0]["ReceiverName"]);
        }

        [Fact]
        public void CalculateStringIndex_MatchesCipherIndex_IsEncryptData_ChecksShape()
        {
            Shop();
            string cipher = Cipher("AKC1", "13800138000");
            DataTable shops = TestDb.Query("SELECT KSCustomer_ID FROM KS2_Customer");
            // The index is computed per field from the plain values with the KS2_Customer shops
            // table, and it must equal the index segment that Cipher writes, for mobile and name
            // alike.
            orderSensitiveInfo index = AiKuCunSafeController.CalculateStringIndex("AKC", new orderSensitiveInfo { ReceiverMobile = "13800138000", ReceiverName = "张三" }, shops);
            Assert.Equal(cipher.Split('#')[1], index.ReceiverMobile);
            Assert.Equal(Cipher("AKC1", "张三").Split('#')[1], index.ReceiverName);
            // With null info and no shops table the result is still an object, only its mobile
            // index is null.
            Assert.Null(AiKuCunSafeController.CalculateStringIndex("AKC", null).ReceiverMobile);

            Assert.True(AiKuCunSafeController.IsEncryptData(cipher));
            Assert.False(AiKuCunSafeController.IsEncryptData("13800138000"));
            // Three # marks around segments that are not an index are rejected, so the check goes
            // beyond the marks; null is answered false.
            Assert.False(AiKuCunSafeController.IsEncryptData("#abc#def#"));
            Assert.False(AiKuCunSafeController.IsEncryptData(null));
        }
    }
}
