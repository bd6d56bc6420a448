/*
 * Exercises KuaiShouSafeController for platform 39 shops against a fresh test database. Each test
 * registers shops and builds or seeds order tables through the CentralOrders helpers. It then
 * calls the encrypt, decrypt or index methods and compares the result with PlainValue or
 * PlatformCipher values. Seed stores orders that have already passed through EncryptReceiverInfo,
 * so the decrypt tests start from stored ciphertext; Make gives plain rows for the encrypt tests.
 * Every test begins with TestDb.Fresh, so no test depends on rows left by another.
 */
using System.Data;
using System.Linq;
using PlatformStubs;
using Torvoza.Kingshop.Api.CentralSafe;
using Xunit;
using static Torvoza.Kingshop.SafeController.Tests.CentralOrders;

namespace Torvoza.Kingshop.SafeController.Tests
{
    public class KuaiShouSafeControllerTests
    {
        /// <summary>
        /// Sets the platform argument to "39", so every table built here belongs to the platform
        /// this controller serves.
        /// </summary>
        private static DataTable Make(string ksCustomerID, params string[] eOrderIDs)
        {
            return CentralOrders.Make("39", ksCustomerID, eOrderIDs);
        }

        /// <summary>
        /// Passes the controller's own EncryptReceiverInfo to the seeding helper, so the stored
        /// ciphertext and indexes are exactly what the encrypt path produces, and the decrypt tests
        /// read them back.
        /// </summary>
        private static DataTable Seed(string ksCustomerID, params string[] eOrderIDs)
        {
            return CentralOrders.Seed("39", KuaiShouSafeController.EncryptReceiverInfo, ksCustomerID, eOrderIDs);
        }

        [Fact]
        public void Decrypt_AllOverloads_GiveThePlainValues()
        {
            TestDb.Fresh();
            Shop("KS1", 39);
            DataTable retailOrderData = Seed("KS1", "1001", "1002");
            // The copies are taken before the in-place decrypt below changes retailOrderData, so
            // each overload starts from the same seeded rows.
            DataTable receiverData = retailOrderData.Copy();
            DataTable transData = retailOrderData.Copy();
            DataTable noAddressData = retailOrderData.Copy();

            KuaiShouSafeController.DecryptDataTableReceiverInfo(retailOrderData);
            AssertPlain(retailOrderData);
            // This overload returns the decrypted table, which is checked directly.
            AssertPlain(KuaiShouSafeController.DecryptReceiverInfo(receiverData));
            TestDb.InTransaction((db, conn, trans) =>
            {
                AssertPlain(KuaiShouSafeController.DecryptReceiverInfo(transData, db, conn, trans));
                KuaiShouSafeController.DecryptDataTableReceiverInfo(noAddressData, true, db, conn, trans);
            });
            // The flag was true, so the address is left out: only the first three fields are
            // checked as plain, and every address stays empty.
            AssertPlain(noAddressData, 3);
            Assert.All(noAddressData.AsEnumerable(), r => Assert.Equal("", r["ReceiverAddress"]));
        }

        [Fact]
        public void Encrypt_GivesCiphertextAndIndex_ThatDecryptTurnsBack()
        {
            TestDb.Fresh();
            Shop("KS1", 39);
            DataTable retailOrderData = Make("KS1", "1001", "1002");
            // An empty phone on the second order checks that an empty field gets no ciphertext.
            retailOrderData.Rows[1]["ReceiverPhone"] = "";

            DataTable encryptDt = KuaiShouSafeController.EncryptReceiverInfo(retailOrderData);

            // EncryptReceiverInfo returns a separate table, and the input's Encrypt columns stay
            // empty.
            Assert.All(retailOrderData.AsEnumerable(), r => Assert.Equal("", r["ReceiverNameEncrypt"].ToString()));
            foreach (DataRow dr in encryptDt.Rows)
            {
                foreach (string fieldName in ReceiverFields.Where(f => dr[f].ToString() != ""))
                {
                    // The index is PlatformCipher.Index under the key name "Central39". The
                    // Encrypt value must be that index followed by a sealed part, each wrapped in
                    // '#', and the StringIndex column holds the bare index.
                    string index = PlatformCipher.Index("Central39", dr[fieldName].ToString());
                    Assert.Matches("^#" + System.Text.RegularExpressions.Regex.Escape(index) + "#" + PlatformCipher.SealedPattern + "#$", dr[fieldName + "Encrypt"].ToString());
                    Assert.Equal(index, dr[fieldName + "StringIndex"]);
                }
            }
            Assert.Equal("", encryptDt.Rows[1]["ReceiverPhoneEncrypt"].ToString());
            Store(encryptDt);
            // After the ciphertext is stored, a blanked copy of the rows is decrypted to show the
            // round trip. On the second order only fields 0, 1 and 3 are compared, because its
            // phone was emptied.
            DataTable back = Blank(retailOrderData);
            KuaiShouSafeController.DecryptDataTableReceiverInfo(back);
            Assert.Equal(retailOrderData.Rows[0]["ReceiverPhone"], back.Rows[0]["ReceiverPhone"]);
            Assert.Equal(new[] { PlainValue(0, "1002"), PlainValue(1, "1002"), PlainValue(3, "1002") }, new[] { 0, 1, 3 }.Select(f => back.Rows[1][ReceiverFields[f]].ToString()));
        }

        [Fact]
        public void CalculateStringIndex_EqualsTheStoredIndex_AlsoWithoutShopId()
        {
            TestDb.Fresh();
            Shop("KS1", 39);
            DataRow stored = KuaiShouSafeController.EncryptReceiverInfo(Make("KS1", "1001")).Rows[0];
            orderSensitiveInfo queryInfo = new orderSensitiveInfo { ReceiverName = PlainValue(0, "1001"), ReceiverMobile = PlainValue(1, "1001") };

            // A blank shop id must give the same indexes as the real one, so the index does not
            // depend on which shop is named.
            foreach (orderSensitiveInfo index in new[] { KuaiShouSafeController.CalculateStringIndex("KS1", queryInfo), KuaiShouSafeController.CalculateStringIndex(" ", queryInfo) })
            {
                Assert.Equal(stored["ReceiverNameStringIndex"], index.ReceiverName);
                Assert.Equal(stored["ReceiverMobileStringIndex"], index.ReceiverMobile);
            }
        }

        [Fact]
        public void TenPerBatch_23Orders_AllEncryptedAndDecrypted()
        {
            TestDb.Fresh();
            Shop("KS1", 39);
            // Ids 1001 to 1023 make 23 orders, which in groups of ten would be 10, 10 and 3. The
            // test checks only that all 23 stored addresses have the '#...#' shape and that every
            // row decrypts.
            string[] eOrderIDs = Enumerable.Range(1001, 23).Select(i => i.ToString()).ToArray();
            DataTable retailOrderData = Seed("KS1", eOrderIDs);

            Assert.Equal(23, TestDb.Query("SELECT 1 FROM KS2_RetailOrder WHERE ReceiverAddressEncrypt LIKE '#%#'").Rows.Count);
            KuaiShouSafeController.DecryptDataTableReceiverInfo(retailOrderData);
            AssertPlain(retailOrderData);
        }

        [Fact]
        public void Decrypt_MergedAndExchangeOrders_UseTheParentsCiphertext()
        {
            TestDb.Fresh();
            Shop("KS1", 39);
            // These are the parent orders whose ciphertext the merged and exchange orders below
            // should take.
            Seed("KS1", "2002", "3001");
            // Merged (first id has no order, the second has), exchange (OrderType 1, OldEOrderID), non-numeric id
            DataTable retailOrderData = Seed("KS1", "9999,2002", "X3001", "ABC");
            // Seeded orders are stored under "R" plus their platform number, so this marks the
            // X3001 order as an exchange whose old numbers start with 3001.
            TestDb.Execute("UPDATE KS2_RetailOrder SET OrderType=1, OldEOrderID='3001,3002' WHERE RetailOrderID='RX3001'");

            KuaiShouSafeController.DecryptDataTableReceiverInfo(retailOrderData);

            for (int i = 0; i < 4; i++)
            {
                // In row 0, 9999 has no stored order, so the values come from 2002. In row 1, the
                // exchange takes them from its first old number, 3001. Row 2 ('ABC') stays empty
                // although it was seeded.
                Assert.Equal(PlainValue(i, "2002"), retailOrderData.Rows[0][ReceiverFields[i]]);
                Assert.Equal(PlainValue(i, "3001"), retailOrderData.Rows[1][ReceiverFields[i]]);
                Assert.Equal("", retailOrderData.Rows[2][ReceiverFields[i]].ToString());
            }
        }

        [Fact]
        public void Encrypt_KeepsOriginalFlaggedFields_AndSkipsOmsShops()
        {
            TestDb.Fresh();
            Shop("KS1", 39);
            // KS2 is registered with the extra argument 1, and its order below gets no ciphertext
            // at all.
            Shop("KS2", 39, 1);
            DataTable retailOrderData = Make("KS1", "1001");
            retailOrderData.Merge(Make("KS2", "1002"));
            retailOrderData.Columns.Add("IsOriginalReceiverName");
            retailOrderData.Columns.Add("IsOriginalAddress");
            // Both "1" and "true" count as set.
            retailOrderData.Rows[0]["IsOriginalReceiverName"] = "1";
            retailOrderData.Rows[0]["IsOriginalAddress"] = "true";

            DataTable encryptDt = KuaiShouSafeController.EncryptReceiverInfo(retailOrderData);

            // Row 0 is checked in the field order name, mobile, phone, address: the flagged name
            // and address get no '#' ciphertext, while mobile and phone do.
            Assert.Equal(new[] { false, true, true, false }, ReceiverFields.Select(f => encryptDt.Rows[0][f + "Encrypt"].ToString().StartsWith("#")));
            Assert.All(ReceiverFields, f => Assert.Equal("", encryptDt.Rows[1][f + "Encrypt"].ToString()));
        }

        [Fact]
        public void EarlyReturns_OtherPlatform_EmptyTable_NoShop_EmptyAnswer()
        {
            TestDb.Fresh();
            Shop("KS1", 39);
            Shop("XD1", 36);
            DataTable retailOrderData = Seed("KS1", "1001");
            // A PlatformID other than 39 makes decrypt leave the row untouched.
            retailOrderData.Rows[0]["PlatformID"] = "1";
            KuaiShouSafeController.DecryptDataTableReceiverInfo(retailOrderData);
            Assert.Equal("", retailOrderData.Rows[0]["ReceiverName"]);

            DataTable empty = Make("KS1");
            KuaiShouSafeController.DecryptDataTableReceiverInfo(empty);
            Assert.Empty(KuaiShouSafeController.EncryptReceiverInfo(empty).Rows);
            // A shop of platform 36 gets no ciphertext.
            Assert.Equal("", KuaiShouSafeController.EncryptReceiverInfo(Make("XD1", "1002")).Rows[0]["ReceiverNameEncrypt"].ToString());

            // The service cannot open the stored value: the stored plain value stays
            TestDb.Execute("UPDATE KS2_RetailOrder SET ReceiverName='张*', ReceiverNameEncrypt='#bad#bad#' WHERE RetailOrderID='R1001'");
            // PlatformID is set back to 39 so the row is decrypted this time. Only the field whose
            // ciphertext cannot be opened keeps its stored value; the mobile still decrypts.
            retailOrderData.Rows[0]["PlatformID"] = "39";
            KuaiShouSafeController.DecryptDataTableReceiverInfo(retailOrderData);
            Assert.Equal("张*", retailOrderData.Rows[0]["ReceiverName"]);
            Assert.Equal(PlainValue(1, "1001"), retailOrderData.Rows[0]["ReceiverMobile"]);

            // With the shop row gone, CalculateStringIndex leaves the name index null.
            TestDb.Execute("DELETE FROM KS2_Customer WHERE KSCustomer_ID='KS1'");
            orderSensitiveInfo none = KuaiShouSafeController.CalculateStringIndex("", new orderSensitiveInfo { ReceiverName = "张三" });
            Assert.Null(none.ReceiverName);
        }
    }
}
