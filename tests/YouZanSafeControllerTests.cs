/*
 * Checks the YouZan controller on platform id "20" using the shared CentralOrders helpers. Orders
 * are made for a shop, encrypted by the controller's own EncryptReceiverInfo, stored, blanked and
 * decrypted back to their plain values. Stored ciphertext must have the shape "$index…$1$" and
 * also serves as the field's string index. The query overload must reproduce the stored ciphertext
 * for the same shop. Rows of another platform, empty tables and missing shops are expected to end
 * without any change.
 */
using System.Data;
using System.Linq;
using PlatformStubs;
using Torvoza.Kingshop.Api.CentralSafe;
using Xunit;
using static Torvoza.Kingshop.SafeController.Tests.CentralOrders;

namespace Torvoza.Kingshop.SafeController.Tests
{
    public class YouZanSafeControllerTests
    {
        private static DataTable Make(string ksCustomerID, params string[] eOrderIDs)
        {
            // Every helper receives platform id "20"; the EarlyReturns test changes a row to 39 to
            // see the row skipped.
            return CentralOrders.Make("20", ksCustomerID, eOrderIDs);
        }

        private static DataTable Seed(string ksCustomerID, params string[] eOrderIDs)
        {
            // Seeding goes through the controller's own table encryption, so the stored ciphertext
            // is whatever the code under test produces.
            return CentralOrders.Seed("20", YouZanSafeController.EncryptReceiverInfo, ksCustomerID, eOrderIDs);
        }

        [Fact]
        public void Decrypt_AllOverloads_GiveThePlainValues()
        {
            TestDb.Fresh();
            Shop("YZ1", 20);
            DataTable retailOrderData = Seed("YZ1", "1001", "1002");
            // Copies are taken before the first decrypt because the in-place overload changes the
            // table it is given.
            DataTable receiverData = retailOrderData.Copy();
            DataTable transData = retailOrderData.Copy();
            DataTable noAddressData = retailOrderData.Copy();

            YouZanSafeController.DecryptDataTableReceiverInfo(retailOrderData);
            AssertPlain(retailOrderData);
            AssertPlain(YouZanSafeController.DecryptReceiverInfo(receiverData));
            TestDb.InTransaction((db, conn, trans) =>
            {
                AssertPlain(YouZanSafeController.DecryptReceiverInfo(transData, db, conn, trans));
                YouZanSafeController.DecryptDataTableReceiverInfo(noAddressData, true, db, conn, trans);
            });
            // The address was left out, so AssertPlain gets 3 and the next line checks the address
            // is empty.
            AssertPlain(noAddressData, 3);
            Assert.All(noAddressData.AsEnumerable(), r => Assert.Equal("", r["ReceiverAddress"]));
        }

        [Fact]
        public void EncryptTable_GivesCiphertextAsIndex_ThatDecryptTurnsBack()
        {
            TestDb.Fresh();
            Shop("YZ1", 20);
            DataTable retailOrderData = Make("YZ1", "1001", "1002");
            retailOrderData.Rows[1]["ReceiverPhone"] = "";

            // The encrypted values go into a separate returned table; the next assert shows the
            // input's ReceiverNameEncrypt stays empty.
            DataTable encryptDt = YouZanSafeController.EncryptReceiverInfo(retailOrderData);

            Assert.All(retailOrderData.AsEnumerable(), r => Assert.Equal("", r["ReceiverNameEncrypt"].ToString()));
            foreach (DataRow dr in encryptDt.Rows)
            {
                // Only non-empty plain fields are checked; row 1's emptied phone is covered after
                // the loop.
                foreach (string fieldName in ReceiverFields.Where(f => dr[f].ToString() != ""))
                {
                    string index = PlatformCipher.Index("Central20", dr[fieldName].ToString());
                    // Expected shape: '$', the platform index of the plain value, the sealed part,
                    // then "$1$". The same string must also appear in the StringIndex column.
                    Assert.Matches("^\\$" + System.Text.RegularExpressions.Regex.Escape(index) + PlatformCipher.SealedPattern + "\\$1\\$$", dr[fieldName + "Encrypt"].ToString());
                    Assert.Equal(dr[fieldName + "Encrypt"], dr[fieldName + "StringIndex"]);
                }
            }
            // An empty plain field gets an empty ciphertext, not a ciphertext of "".
            Assert.Equal("", encryptDt.Rows[1]["ReceiverPhoneEncrypt"].ToString());
            Store(encryptDt);
            // The decrypt starts from rows without receiver values, so every restored value comes
            // from the stored ciphertext.
            DataTable back = Blank(retailOrderData);
            YouZanSafeController.DecryptDataTableReceiverInfo(back);
            Assert.Equal(retailOrderData.Rows[0]["ReceiverPhone"], back.Rows[0]["ReceiverPhone"]);
            // Row 1's phone is skipped because it was stored empty.
            Assert.Equal(new[] { PlainValue(0, "1002"), PlainValue(1, "1002"), PlainValue(3, "1002") }, new[] { 0, 1, 3 }.Select(f => back.Rows[1][ReceiverFields[f]].ToString()));
        }

        [Fact]
        public void EncryptQuery_EqualsTheStoredCiphertext_BlankShopTakesTheFirstShop()
        {
            TestDb.Fresh();
            Shop("YZ1", 20);
            Shop("YZ2", 20);
            // The stored ciphertext of order 1001 for shop YZ1 is the expected output of the query
            // overload.
            DataRow stored = YouZanSafeController.EncryptReceiverInfo(Make("YZ1", "1001")).Rows[0];
            orderSensitiveInfo queryInfo = new orderSensitiveInfo { ReceiverName = PlainValue(0, "1001"), ReceiverMobile = PlainValue(1, "1001") };

            // A blank shop id (" ") is expected to fall back to the first shop, YZ1, and give
            // identical ciphertext.
            foreach (orderSensitiveInfo encrypted in new[] { YouZanSafeController.EncryptReceiverInfo("YZ1", queryInfo), YouZanSafeController.EncryptReceiverInfo(" ", queryInfo) })
            {
                Assert.Equal(stored["ReceiverNameEncrypt"], encrypted.ReceiverName);
                Assert.Equal(stored["ReceiverMobileEncrypt"], encrypted.ReceiverMobile);
            }
            // The same plain name sealed for YZ2 must differ from YZ1's ciphertext.
            Assert.NotEqual(stored["ReceiverNameEncrypt"], YouZanSafeController.EncryptReceiverInfo("YZ2", queryInfo).ReceiverName);
        }

        [Fact]
        public void HundredPerBatch_101Orders_AllEncryptedAndDecrypted_ExtensionAddedOnce()
        {
            TestDb.Fresh();
            Shop("YZ1", 20);
            DataTable retailOrderData = Make("YZ1", Enumerable.Range(1001, 101).Select(i => i.ToString()).ToArray());
            // The "-1234" suffix is what later shows up as "[1234]" on the decrypted name and
            // address.
            retailOrderData.Rows[0]["ReceiverMobile"] = "13800001001-1234";
            Store(YouZanSafeController.EncryptReceiverInfo(retailOrderData));
            retailOrderData = Blank(retailOrderData);

            // The LIKE pattern matches the "$…$1$" shape. A count of 101 shows every order got an
            // address ciphertext, including those past the first hundred.
            Assert.Equal(101, TestDb.Query("SELECT 1 FROM KS2_RetailOrder WHERE ReceiverAddressEncrypt LIKE '$%$1$'").Rows.Count);
            YouZanSafeController.DecryptDataTableReceiverInfo(retailOrderData);
            // the extension is added once, also for an order of the first batch
            Assert.Equal(PlainValue(0, "1001") + "[1234]", retailOrderData.Rows[0]["ReceiverName"]);
            Assert.Equal(PlainValue(3, "1001") + "[1234]", retailOrderData.Rows[0]["ReceiverAddress"]);
            // Row 0 carries the extension, which AssertPlain does not expect, so it is removed
            // before checking the other hundred rows.
            retailOrderData.Rows.RemoveAt(0);
            AssertPlain(retailOrderData);
        }

        [Fact]
        public void Decrypt_OnlyCiphertextIsSent_EmptyAnswerKeepsStored_ExtensionTagged()
        {
            TestDb.Fresh();
            Shop("YZ1", 20);
            Shop("YZ2", 20);
            DataTable retailOrderData = Make("YZ1", "1001", "1002");
            retailOrderData.Rows[1]["ReceiverMobile"] = "13800001002-1234";
            Store(YouZanSafeController.EncryptReceiverInfo(retailOrderData));
            retailOrderData = Blank(retailOrderData);
            // plain text in the cipher column, and a cipher of another shop the service cannot open
            TestDb.Execute("UPDATE KS2_RetailOrder SET ReceiverPhone='010-1', ReceiverPhoneEncrypt='010-1', ReceiverName='张*', ReceiverNameEncrypt=@p0 WHERE RetailOrderID='R1001'",
                YouZanSafeController.EncryptReceiverInfo("YZ2", new orderSensitiveInfo { ReceiverName = PlainValue(0, "1001") }).ReceiverName);

            // Only ciphertext is sent for decryption. Row 0's phone holds plain "010-1" in its
            // cipher column and keeps it. Its name holds YZ2's cipher, which YZ1 cannot open; the
            // empty answer keeps the stored "张*".
            YouZanSafeController.DecryptDataTableReceiverInfo(retailOrderData);

            Assert.Equal(new[] { "张*", PlainValue(1, "1001"), "010-1", PlainValue(3, "1001") }, ReceiverFields.Select(f => retailOrderData.Rows[0][f].ToString()));
            // Row 1's mobile keeps the full "-1234" form, while name and address get "[1234]"
            // appended.
            Assert.Equal(new[] { PlainValue(0, "1002") + "[1234]", "13800001002-1234", PlainValue(2, "1002"), PlainValue(3, "1002") + "[1234]" }, ReceiverFields.Select(f => retailOrderData.Rows[1][f].ToString()));
        }

        [Fact]
        public void Encrypt_KeepsOriginalFlaggedFields()
        {
            TestDb.Fresh();
            Shop("YZ1", 20);
            DataTable retailOrderData = Make("YZ1", "1001");
            retailOrderData.Columns.Add("IsOriginalReceiverMobile");
            retailOrderData.Columns.Add("IsOriginalAddress");
            retailOrderData.Rows[0]["IsOriginalReceiverMobile"] = "1";
            retailOrderData.Rows[0]["IsOriginalAddress"] = "True";

            DataTable encryptDt = YouZanSafeController.EncryptReceiverInfo(retailOrderData);

            // Fields flagged as original are not encrypted. Mobile (flag "1") and address (flag
            // "True") fail isEncryptData, while the unflagged name and phone pass.
            Assert.Equal(new[] { true, false, true, false }, ReceiverFields.Select(f => YouZanSafeController.isEncryptData(encryptDt.Rows[0][f + "Encrypt"].ToString())));
        }

        [Fact]
        public void EarlyReturns_OtherPlatform_EmptyTable_NoShop()
        {
            TestDb.Fresh();
            Shop("YZ1", 20);
            Shop("KS1", 39);
            DataTable retailOrderData = Seed("YZ1", "1001");
            // With PlatformID changed to 39, decrypt skips the row and its empty name stays empty.
            retailOrderData.Rows[0]["PlatformID"] = "39";
            YouZanSafeController.DecryptDataTableReceiverInfo(retailOrderData);
            Assert.Equal("", retailOrderData.Rows[0]["ReceiverName"]);

            DataTable empty = Make("YZ1");
            YouZanSafeController.DecryptDataTableReceiverInfo(empty);
            // An empty table gives an empty encrypted table.
            Assert.Empty(YouZanSafeController.EncryptReceiverInfo(empty).Rows);
            // A shop on platform 39 gets no ciphertext from this controller.
            Assert.Equal("", YouZanSafeController.EncryptReceiverInfo(Make("KS1", "1002")).Rows[0]["ReceiverNameEncrypt"].ToString());

            TestDb.Execute("DELETE FROM KS2_Customer WHERE KSCustomer_ID='YZ1'");
            // After YZ1 is deleted there is no platform-20 shop left for the blank id to fall back
            // to, so the query field comes back null.
            Assert.Null(YouZanSafeController.EncryptReceiverInfo("", new orderSensitiveInfo { ReceiverName = "张三" }).ReceiverName);
        }
    }
}
