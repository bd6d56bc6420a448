/*
 * Checks the YunMall controller on platform id "42" through the shared CentralOrders helpers, with
 * the same cycle: encrypt, store, blank, then decrypt back to plain values. Here ciphertext is the
 * platform index followed directly by the sealed part, with no '$' wrapper, and it also fills the
 * StringIndex column. Decryption records every order it handles in the caller's entry of the
 * static ApiLogs list. With the sensitive flag set, a plain value already stored for a field is
 * returned instead of being decrypted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using PlatformStubs;
using Torvoza.Kingshop.Api.CentralSafe;
using Torvoza.Kingshop.Commons;
using Xunit;
using static Torvoza.Kingshop.SafeController.Tests.CentralOrders;

namespace Torvoza.Kingshop.SafeController.Tests
{
    public class YunMallSafeControllerTests
    {
        private static DataTable Make(string ksCustomerID, params string[] eOrderIDs)
        {
            // Passes platform id "42" to every helper; the EarlyReturns test changes a row to 39
            // to see it skipped.
            return CentralOrders.Make("42", ksCustomerID, eOrderIDs);
        }

        private static DataTable Seed(string ksCustomerID, params string[] eOrderIDs)
        {
            // Seeding uses the controller's own table encryption, so stored ciphertext always
            // matches what the controller writes.
            return CentralOrders.Seed("42", YunMallSafeController.EncryptReceiverInfo, ksCustomerID, eOrderIDs);
        }

        [Fact]
        public void Decrypt_AllOverloads_SensitiveModeOnlyAsksForEmptyFields()
        {
            TestDb.Fresh();
            Shop("YM1", 42);
            DataTable retailOrderData = Seed("YM1", "1001", "1002");
            DataTable receiverData = retailOrderData.Copy();
            DataTable transData = retailOrderData.Copy();
            DataTable noAddressData = retailOrderData.Copy();
            // Each overload gets its own copy because the in-place overloads change the table they
            // are given.
            DataTable sensitiveData = retailOrderData.Copy();
            DataTable sensitiveTableData = retailOrderData.Copy();

            // the caller's API log gets every order of the group, each tagged with its batch's guid
            ApiLogModel callerLog = new ApiLogModel { ID = SingleInstanceVariable.ApiGuID };
            SingleInstanceVariable.ApiLogs.Insert(0, callerLog);
            YunMallSafeController.DecryptDataTableReceiverInfo(retailOrderData, false, false, null);
            // The entry is removed right after the call so the shared static list does not carry
            // it into other tests.
            SingleInstanceVariable.ApiLogs.Remove(callerLog);
            AssertPlain(retailOrderData);
            // Orders appear in input order, each with a non-empty guid.
            Assert.Equal(new[] { "R1001", "R1002" }, callerLog.Parameter.Select(p => p.RetailOrderID));
            Assert.All(callerLog.Parameter, p => Assert.NotEqual(Guid.Empty, p.guid));
            AssertPlain(YunMallSafeController.DecryptReceiverInfo(receiverData, false, null));
            TestDb.InTransaction((db, conn, trans) =>
            {
                AssertPlain(YunMallSafeController.DecryptReceiverInfo(transData, false, null, db, conn, trans));
                YunMallSafeController.DecryptDataTableReceiverInfo(noAddressData, true, false, null, db, conn, trans);
            });
            // The address was left out, so AssertPlain gets 3 and the next line checks the address
            // is empty.
            AssertPlain(noAddressData, 3);
            Assert.All(noAddressData.AsEnumerable(), r => Assert.Equal("", r["ReceiverAddress"]));

            TestDb.Execute("UPDATE KS2_RetailOrder SET ReceiverName='已有' WHERE RetailOrderID='R1001'");
            // R1001 now has a stored plain name. With the sensitive flag, that value is returned
            // as it is, while its mobile and R1002's name still decrypt.
            DataTable decrypted = YunMallSafeController.DecryptReceiverInfo(sensitiveData, true, null);
            Assert.Equal(new[] { "已有", PlainValue(0, "1002") }, decrypted.AsEnumerable().Select(r => r["ReceiverName"].ToString()));
            Assert.Equal(PlainValue(1, "1001"), decrypted.Rows[0]["ReceiverMobile"]);
            // The table overload with its third flag set still fills R1002's address; an empty
            // dictionary is accepted as the parameter set.
            YunMallSafeController.DecryptDataTableReceiverInfo(sensitiveTableData, false, true, new Dictionary<string, object>());
            Assert.Equal(PlainValue(3, "1002"), sensitiveTableData.Rows[1]["ReceiverAddress"]);
        }

        [Fact]
        public void EncryptTable_GivesCiphertextAsIndex_ThatDecryptTurnsBack()
        {
            TestDb.Fresh();
            Shop("YM1", 42);
            DataTable retailOrderData = Make("YM1", "1001", "1002");
            retailOrderData.Rows[1]["ReceiverPhone"] = "";

            DataTable encryptDt = YunMallSafeController.EncryptReceiverInfo(retailOrderData);

            // The encrypted values go into a separate returned table; the input's
            // ReceiverNameEncrypt stays empty.
            Assert.All(retailOrderData.AsEnumerable(), r => Assert.Equal("", r["ReceiverNameEncrypt"].ToString()));
            foreach (DataRow dr in encryptDt.Rows)
            {
                foreach (string fieldName in ReceiverFields.Where(f => dr[f].ToString() != ""))
                {
                    string index = PlatformCipher.Index("Central42", dr[fieldName].ToString());
                    // No wrapper: the ciphertext must be exactly the escaped platform index
                    // followed by the sealed part.
                    Assert.Matches("^" + System.Text.RegularExpressions.Regex.Escape(index) + PlatformCipher.SealedPattern + "$", dr[fieldName + "Encrypt"].ToString());
                    Assert.Equal(dr[fieldName + "Encrypt"], dr[fieldName + "StringIndex"]);
                }
            }
            // An empty plain field gets an empty ciphertext.
            Assert.Equal("", encryptDt.Rows[1]["ReceiverPhoneEncrypt"].ToString());
            Store(encryptDt);
            DataTable back = Blank(retailOrderData);
            YunMallSafeController.DecryptDataTableReceiverInfo(back, false, false, null);
            Assert.Equal(retailOrderData.Rows[0]["ReceiverPhone"], back.Rows[0]["ReceiverPhone"]);
            // Row 1's phone is skipped because it was stored empty.
            Assert.Equal(new[] { PlainValue(0, "1002"), PlainValue(1, "1002"), PlainValue(3, "1002") }, new[] { 0, 1, 3 }.Select(f => back.Rows[1][ReceiverFields[f]].ToString()));
        }

        [Fact]
        public void EncryptQuery_EqualsTheStoredCiphertext_AndIsEncryptDataTellsCipherFromPlain()
        {
            TestDb.Fresh();
            Shop("YM1", 42);
            Shop("YM2", 42);
            DataRow stored = YunMallSafeController.EncryptReceiverInfo(Make("YM1", "1001")).Rows[0];
            orderSensitiveInfo queryInfo = new orderSensitiveInfo { ReceiverName = PlainValue(0, "1001"), ReceiverAddress = PlainValue(3, "1001") };

            // An empty shop id is expected to fall back to YM1 and give identical ciphertext.
            foreach (orderSensitiveInfo encrypted in new[] { YunMallSafeController.EncryptReceiverInfo("YM1", queryInfo), YunMallSafeController.EncryptReceiverInfo("", queryInfo) })
            {
                Assert.Equal(stored["ReceiverNameEncrypt"], encrypted.ReceiverName);
                Assert.Equal(stored["ReceiverAddressEncrypt"], encrypted.ReceiverAddress);
            }
            // The same plain name sealed for YM2 must differ from YM1's ciphertext.
            Assert.NotEqual(stored["ReceiverNameEncrypt"], YunMallSafeController.EncryptReceiverInfo("YM2", queryInfo).ReceiverName);
            Assert.True(YunMallSafeController.isEncryptData(stored["ReceiverMobileEncrypt"].ToString()));
            // All four must be rejected: an empty string, a phone number, a short letters-only
            // string, and a plain address padded with digits. Length alone does not make a value
            // ciphertext.
            Assert.Equal(new[] { false, false, false, false }, new[] { "", "13800138000", "QUJDREVG", PlainValue(3, "1001") + "88888888888888888888" }.Select(YunMallSafeController.isEncryptData));
        }

        [Fact]
        public void HundredPerBatch_101Orders_AllEncryptedAndDecrypted()
        {
            TestDb.Fresh();
            Shop("YM1", 42);
            DataTable retailOrderData = Seed("YM1", Enumerable.Range(1001, 101).Select(i => i.ToString()).ToArray());

            // All 101 stored addresses pass the length filter, so every order got an address
            // ciphertext.
            Assert.Equal(101, TestDb.Query("SELECT 1 FROM KS2_RetailOrder WHERE LENGTH(ReceiverAddressEncrypt) > 60").Rows.Count);
            YunMallSafeController.DecryptDataTableReceiverInfo(retailOrderData, false, false, null);
            AssertPlain(retailOrderData);
        }

        [Fact]
        public void Decrypt_OnlyCiphertextIsSent_EmptyAnswerKeepsStored_EncryptKeepsOriginalFields()
        {
            TestDb.Fresh();
            Shop("YM1", 42);
            Shop("YM2", 42);
            DataTable retailOrderData = Make("YM1", "1001");
            retailOrderData.Columns.Add("IsOriginalReceiverName");
            retailOrderData.Columns.Add("IsOriginalAddress");
            retailOrderData.Rows[0]["IsOriginalReceiverName"] = "1";
            retailOrderData.Rows[0]["IsOriginalAddress"] = "true";
            DataTable encryptDt = YunMallSafeController.EncryptReceiverInfo(retailOrderData);
            // The flagged name (flag "1") and address (flag "true") stay plain, while mobile and
            // phone are encrypted.
            Assert.Equal(new[] { false, true, true, false }, ReceiverFields.Select(f => YunMallSafeController.isEncryptData(encryptDt.Rows[0][f + "Encrypt"].ToString())));
            Store(encryptDt);
            // plain text in the cipher column, and a cipher of another shop the service cannot open
            TestDb.Execute("UPDATE KS2_RetailOrder SET ReceiverName='张*', ReceiverNameEncrypt='张1001', ReceiverAddress='北京*', ReceiverAddressEncrypt=@p0 WHERE RetailOrderID='R1001'",
                YunMallSafeController.EncryptReceiverInfo("YM2", new orderSensitiveInfo { ReceiverAddress = PlainValue(3, "1001") }).ReceiverAddress);
            retailOrderData = Blank(retailOrderData);

            // Only ciphertext is sent. The name's cipher column holds plain "张1001", so the stored
            // "张*" stays. The address holds YM2's cipher, which YM1 cannot open, so the stored
            // "北京*" stays. Mobile and phone decrypt.
            YunMallSafeController.DecryptDataTableReceiverInfo(retailOrderData, false, false, null);

            Assert.Equal(new[] { "张*", PlainValue(1, "1001"), PlainValue(2, "1001"), "北京*" }, ReceiverFields.Select(f => retailOrderData.Rows[0][f].ToString()));
        }

        [Fact]
        public void EarlyReturns_OtherPlatform_EmptyTable_NoShop()
        {
            TestDb.Fresh();
            Shop("YM1", 42);
            Shop("KS1", 39);
            DataTable retailOrderData = Seed("YM1", "1001");
            // With PlatformID changed to 39, decrypt skips the row and its name stays empty.
            retailOrderData.Rows[0]["PlatformID"] = "39";
            YunMallSafeController.DecryptDataTableReceiverInfo(retailOrderData, false, false, null);
            Assert.Equal("", retailOrderData.Rows[0]["ReceiverName"]);

            DataTable empty = Make("YM1");
            YunMallSafeController.DecryptDataTableReceiverInfo(empty, false, false, null);
            // An empty table gives an empty encrypted table.
            Assert.Empty(YunMallSafeController.EncryptReceiverInfo(empty).Rows);
            // A shop on platform 39 gets no ciphertext from this controller.
            Assert.Equal("", YunMallSafeController.EncryptReceiverInfo(Make("KS1", "1002")).Rows[0]["ReceiverNameEncrypt"].ToString());

            TestDb.Execute("DELETE FROM KS2_Customer WHERE KSCustomer_ID='YM1'");
            // After YM1 is deleted there is no platform-42 shop left for the empty id to fall back
            // to, so the query field comes back null.
            Assert.Null(YunMallSafeController.EncryptReceiverInfo("", new orderSensitiveInfo { ReceiverName = "张三" }).ReceiverName);
        }
    }
}
