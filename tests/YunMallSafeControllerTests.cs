using System.Collections.Generic;
using System.Data;
using System.Linq;
using PlatformStubs;
using Torvoza.Kingshop.Api.CentralSafe;
using Xunit;
using static Torvoza.Kingshop.SafeController.Tests.CentralOrders;
using M = Torvoza.Kingshop.SafeController.YunMallSafeController;

namespace Torvoza.Kingshop.SafeController.Tests
{
    public class YunMallSafeControllerTests
    {
        private static DataTable Make(string shop, params string[] eOrderIds) => CentralOrders.Make("42", shop, eOrderIds);

        private static DataTable Seed(string shop, params string[] eOrderIds) => CentralOrders.Seed("42", M.EncryptReceiverInfo, shop, eOrderIds);

        [Fact]
        public void Decrypt_AllOverloads_SensitiveModeOnlyAsksForEmptyFields()
        {
            TestDb.Fresh();
            Shop("YM1", 42);
            DataTable a = Seed("YM1", "1001", "1002"), b = a.Copy(), c = a.Copy(), d = a.Copy(), e = a.Copy(), f = a.Copy();

            M.DecryptDataTableReceiverInfo(a, false, false, null);
            AssertPlain(a);
            AssertPlain(M.DecryptReceiverInfo(b, false, null));
            TestDb.InTransaction((db, conn, trans) =>
            {
                AssertPlain(M.DecryptReceiverInfo(c, false, null, db, conn, trans));
                M.DecryptDataTableReceiverInfo(d, true, false, null, db, conn, trans);
            });
            AssertPlain(d, 3);
            Assert.All(d.AsEnumerable(), r => Assert.Equal("", r["ReceiverAddress"]));

            TestDb.Execute("UPDATE KS2_RetailOrder SET ReceiverName='已有' WHERE RetailOrderID='R1001'");
            DataTable s = M.DecryptReceiverInfo(e, true, null);
            Assert.Equal(new[] { "已有", PlainValue(0, "1002") }, s.AsEnumerable().Select(r => r["ReceiverName"].ToString()));
            Assert.Equal(PlainValue(1, "1001"), s.Rows[0]["ReceiverMobile"]);
            M.DecryptDataTableReceiverInfo(f, false, true, new Dictionary<string, object>());
            Assert.Equal(PlainValue(3, "1002"), f.Rows[1]["ReceiverAddress"]);
        }

        [Fact]
        public void EncryptTable_GivesCiphertextAsIndex_ThatDecryptTurnsBack()
        {
            TestDb.Fresh();
            Shop("YM1", 42);
            DataTable t = Make("YM1", "1001", "1002");
            t.Rows[1]["ReceiverPhone"] = "";

            DataTable enc = M.EncryptReceiverInfo(t);

            Assert.All(t.AsEnumerable(), r => Assert.Equal("", r["ReceiverNameEncrypt"].ToString()));
            foreach (DataRow r in enc.Rows)
                foreach (string f in ReceiverFields.Where(f => r[f].ToString() != ""))
                {
                    string index = PlatformCipher.Index("Central42", r[f].ToString());
                    Assert.Matches("^" + System.Text.RegularExpressions.Regex.Escape(index) + PlatformCipher.SealedPattern + "$", r[f + "Encrypt"].ToString());
                    Assert.Equal(r[f + "Encrypt"], r[f + "StringIndex"]);
                }
            Assert.Equal("", enc.Rows[1]["ReceiverPhoneEncrypt"].ToString());
            Store(enc);
            DataTable back = Blank(t);
            M.DecryptDataTableReceiverInfo(back, false, false, null);
            Assert.Equal(t.Rows[0]["ReceiverPhone"], back.Rows[0]["ReceiverPhone"]);
            Assert.Equal(new[] { PlainValue(0, "1002"), PlainValue(1, "1002"), PlainValue(3, "1002") }, new[] { 0, 1, 3 }.Select(f => back.Rows[1][ReceiverFields[f]].ToString()));
        }

        [Fact]
        public void EncryptQuery_EqualsTheStoredCiphertext_AndIsEncryptDataTellsCipherFromPlain()
        {
            TestDb.Fresh();
            Shop("YM1", 42);
            Shop("YM2", 42);
            DataRow stored = M.EncryptReceiverInfo(Make("YM1", "1001")).Rows[0];
            orderSensitiveInfo q = new orderSensitiveInfo { ReceiverName = PlainValue(0, "1001"), ReceiverAddress = PlainValue(3, "1001") };

            foreach (orderSensitiveInfo i in new[] { M.EncryptReceiverInfo("YM1", q), M.EncryptReceiverInfo("", q) })
            {
                Assert.Equal(stored["ReceiverNameEncrypt"], i.ReceiverName);
                Assert.Equal(stored["ReceiverAddressEncrypt"], i.ReceiverAddress);
            }
            Assert.NotEqual(stored["ReceiverNameEncrypt"], M.EncryptReceiverInfo("YM2", q).ReceiverName);
            Assert.True(M.isEncryptData(stored["ReceiverMobileEncrypt"].ToString()));
            Assert.Equal(new[] { false, false, false, false }, new[] { "", "13800138000", "QUJDREVG", PlainValue(3, "1001") + "88888888888888888888" }.Select(M.isEncryptData));
        }

        [Fact]
        public void HundredPerBatch_101Orders_AllEncryptedAndDecrypted()
        {
            TestDb.Fresh();
            Shop("YM1", 42);
            DataTable t = Seed("YM1", Enumerable.Range(1001, 101).Select(i => i.ToString()).ToArray());

            Assert.Equal(101, TestDb.Query("SELECT 1 FROM KS2_RetailOrder WHERE LENGTH(ReceiverAddressEncrypt) > 60").Rows.Count);
            M.DecryptDataTableReceiverInfo(t, false, false, null);
            AssertPlain(t);
        }

        [Fact]
        public void Decrypt_OnlyCiphertextIsSent_EmptyAnswerKeepsStored_EncryptKeepsOriginalFields()
        {
            TestDb.Fresh();
            Shop("YM1", 42);
            Shop("YM2", 42);
            DataTable t = Make("YM1", "1001");
            t.Columns.Add("IsOriginalReceiverName");
            t.Columns.Add("IsOriginalAddress");
            t.Rows[0]["IsOriginalReceiverName"] = "1";
            t.Rows[0]["IsOriginalAddress"] = "true";
            DataTable enc = M.EncryptReceiverInfo(t);
            Assert.Equal(new[] { false, true, true, false }, ReceiverFields.Select(f => M.isEncryptData(enc.Rows[0][f + "Encrypt"].ToString())));
            Store(enc);
            // plain text in the cipher column, and a cipher of another shop the service cannot open
            TestDb.Execute("UPDATE KS2_RetailOrder SET ReceiverName='张*', ReceiverNameEncrypt='张1001', ReceiverAddress='北京*', ReceiverAddressEncrypt=@p0 WHERE RetailOrderID='R1001'",
                M.EncryptReceiverInfo("YM2", new orderSensitiveInfo { ReceiverAddress = PlainValue(3, "1001") }).ReceiverAddress);
            t = Blank(t);

            M.DecryptDataTableReceiverInfo(t, false, false, null);

            Assert.Equal(new[] { "张*", PlainValue(1, "1001"), PlainValue(2, "1001"), "北京*" }, ReceiverFields.Select(f => t.Rows[0][f].ToString()));
        }

        [Fact]
        public void EarlyReturns_OtherPlatform_EmptyTable_NoShop()
        {
            TestDb.Fresh();
            Shop("YM1", 42);
            Shop("KS1", 39);
            DataTable t = Seed("YM1", "1001");
            t.Rows[0]["PlatformID"] = "39";
            M.DecryptDataTableReceiverInfo(t, false, false, null);
            Assert.Equal("", t.Rows[0]["ReceiverName"]);

            DataTable empty = Make("YM1");
            M.DecryptDataTableReceiverInfo(empty, false, false, null);
            Assert.Empty(M.EncryptReceiverInfo(empty).Rows);
            Assert.Equal("", M.EncryptReceiverInfo(Make("KS1", "1002")).Rows[0]["ReceiverNameEncrypt"].ToString());

            TestDb.Execute("DELETE FROM KS2_Customer WHERE KSCustomer_ID='YM1'");
            Assert.Null(M.EncryptReceiverInfo("", new orderSensitiveInfo { ReceiverName = "张三" }).ReceiverName);
        }
    }
}
