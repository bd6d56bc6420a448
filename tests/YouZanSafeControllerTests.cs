using System.Data;
using System.Linq;
using PlatformStubs;
using Torvoza.Kingshop.Api.CentralSafe;
using Xunit;
using static Torvoza.Kingshop.SafeController.Tests.CentralOrders;
using Y = Torvoza.Kingshop.SafeController.YouZanSafeController;

namespace Torvoza.Kingshop.SafeController.Tests
{
    public class YouZanSafeControllerTests
    {
        private static DataTable Make(string shop, params string[] eOrderIds) => CentralOrders.Make("20", shop, eOrderIds);

        private static DataTable Seed(string shop, params string[] eOrderIds) => CentralOrders.Seed("20", Y.EncryptReceiverInfo, shop, eOrderIds);

        [Fact]
        public void Decrypt_AllOverloads_GiveThePlainValues()
        {
            TestDb.Fresh();
            Shop("YZ1", 20);
            DataTable a = Seed("YZ1", "1001", "1002"), b = a.Copy(), c = a.Copy(), d = a.Copy();

            Y.DecryptDataTableReceiverInfo(a);
            AssertPlain(a);
            AssertPlain(Y.DecryptReceiverInfo(b));
            TestDb.InTransaction((db, conn, trans) =>
            {
                AssertPlain(Y.DecryptReceiverInfo(c, db, conn, trans));
                Y.DecryptDataTableReceiverInfo(d, true, db, conn, trans);
            });
            AssertPlain(d, 3);
            Assert.All(d.AsEnumerable(), r => Assert.Equal("", r["ReceiverAddress"]));
        }

        [Fact]
        public void EncryptTable_GivesCiphertextAsIndex_ThatDecryptTurnsBack()
        {
            TestDb.Fresh();
            Shop("YZ1", 20);
            DataTable t = Make("YZ1", "1001", "1002");
            t.Rows[1]["ReceiverPhone"] = "";

            DataTable enc = Y.EncryptReceiverInfo(t);

            Assert.All(t.AsEnumerable(), r => Assert.Equal("", r["ReceiverNameEncrypt"].ToString()));
            foreach (DataRow r in enc.Rows)
                foreach (string f in ReceiverFields.Where(f => r[f].ToString() != ""))
                {
                    string index = PlatformCipher.Index("Central20", r[f].ToString());
                    Assert.Matches("^\\$" + System.Text.RegularExpressions.Regex.Escape(index) + PlatformCipher.SealedPattern + "\\$1\\$$", r[f + "Encrypt"].ToString());
                    Assert.Equal(r[f + "Encrypt"], r[f + "StringIndex"]);
                }
            Assert.Equal("", enc.Rows[1]["ReceiverPhoneEncrypt"].ToString());
            Store(enc);
            DataTable back = Blank(t);
            Y.DecryptDataTableReceiverInfo(back);
            Assert.Equal(t.Rows[0]["ReceiverPhone"], back.Rows[0]["ReceiverPhone"]);
            Assert.Equal(new[] { PlainValue(0, "1002"), PlainValue(1, "1002"), PlainValue(3, "1002") }, new[] { 0, 1, 3 }.Select(f => back.Rows[1][ReceiverFields[f]].ToString()));
        }

        [Fact]
        public void EncryptQuery_EqualsTheStoredCiphertext_BlankShopTakesTheFirstShop()
        {
            TestDb.Fresh();
            Shop("YZ1", 20);
            Shop("YZ2", 20);
            DataRow stored = Y.EncryptReceiverInfo(Make("YZ1", "1001")).Rows[0];
            orderSensitiveInfo q = new orderSensitiveInfo { ReceiverName = PlainValue(0, "1001"), ReceiverMobile = PlainValue(1, "1001") };

            foreach (orderSensitiveInfo i in new[] { Y.EncryptReceiverInfo("YZ1", q), Y.EncryptReceiverInfo(" ", q) })
            {
                Assert.Equal(stored["ReceiverNameEncrypt"], i.ReceiverName);
                Assert.Equal(stored["ReceiverMobileEncrypt"], i.ReceiverMobile);
            }
            Assert.NotEqual(stored["ReceiverNameEncrypt"], Y.EncryptReceiverInfo("YZ2", q).ReceiverName);
        }

        [Fact]
        public void HundredPerBatch_101Orders_AllEncryptedAndDecrypted_ExtensionAddedOnce()
        {
            TestDb.Fresh();
            Shop("YZ1", 20);
            DataTable t = Make("YZ1", Enumerable.Range(1001, 101).Select(i => i.ToString()).ToArray());
            t.Rows[0]["ReceiverMobile"] = "13800001001-1234";
            Store(Y.EncryptReceiverInfo(t));
            t = Blank(t);

            Assert.Equal(101, TestDb.Query("SELECT 1 FROM KS2_RetailOrder WHERE ReceiverAddressEncrypt LIKE '$%$1$'").Rows.Count);
            Y.DecryptDataTableReceiverInfo(t);
            // the extension is added once, also for an order of the first batch
            Assert.Equal(PlainValue(0, "1001") + "[1234]", t.Rows[0]["ReceiverName"]);
            Assert.Equal(PlainValue(3, "1001") + "[1234]", t.Rows[0]["ReceiverAddress"]);
            t.Rows.RemoveAt(0);
            AssertPlain(t);
        }

        [Fact]
        public void Decrypt_OnlyCiphertextIsSent_EmptyAnswerKeepsStored_ExtensionTagged()
        {
            TestDb.Fresh();
            Shop("YZ1", 20);
            Shop("YZ2", 20);
            DataTable t = Make("YZ1", "1001", "1002");
            t.Rows[1]["ReceiverMobile"] = "13800001002-1234";
            Store(Y.EncryptReceiverInfo(t));
            t = Blank(t);
            // plain text in the cipher column, and a cipher of another shop the service cannot open
            TestDb.Execute("UPDATE KS2_RetailOrder SET ReceiverPhone='010-1', ReceiverPhoneEncrypt='010-1', ReceiverName='张*', ReceiverNameEncrypt=@p0 WHERE RetailOrderID='R1001'",
                Y.EncryptReceiverInfo("YZ2", new orderSensitiveInfo { ReceiverName = PlainValue(0, "1001") }).ReceiverName);

            Y.DecryptDataTableReceiverInfo(t);

            Assert.Equal(new[] { "张*", PlainValue(1, "1001"), "010-1", PlainValue(3, "1001") }, ReceiverFields.Select(f => t.Rows[0][f].ToString()));
            Assert.Equal(new[] { PlainValue(0, "1002") + "[1234]", "13800001002-1234", PlainValue(2, "1002"), PlainValue(3, "1002") + "[1234]" }, ReceiverFields.Select(f => t.Rows[1][f].ToString()));
        }

        [Fact]
        public void Encrypt_KeepsOriginalFlaggedFields()
        {
            TestDb.Fresh();
            Shop("YZ1", 20);
            DataTable t = Make("YZ1", "1001");
            t.Columns.Add("IsOriginalReceiverMobile");
            t.Columns.Add("IsOriginalAddress");
            t.Rows[0]["IsOriginalReceiverMobile"] = "1";
            t.Rows[0]["IsOriginalAddress"] = "True";

            DataTable enc = Y.EncryptReceiverInfo(t);

            Assert.Equal(new[] { true, false, true, false }, ReceiverFields.Select(f => Y.isEncryptData(enc.Rows[0][f + "Encrypt"].ToString())));
        }

        [Fact]
        public void EarlyReturns_OtherPlatform_EmptyTable_NoShop()
        {
            TestDb.Fresh();
            Shop("YZ1", 20);
            Shop("KS1", 39);
            DataTable t = Seed("YZ1", "1001");
            t.Rows[0]["PlatformID"] = "39";
            Y.DecryptDataTableReceiverInfo(t);
            Assert.Equal("", t.Rows[0]["ReceiverName"]);

            DataTable empty = Make("YZ1");
            Y.DecryptDataTableReceiverInfo(empty);
            Assert.Empty(Y.EncryptReceiverInfo(empty).Rows);
            Assert.Equal("", Y.EncryptReceiverInfo(Make("KS1", "1002")).Rows[0]["ReceiverNameEncrypt"].ToString());

            TestDb.Execute("DELETE FROM KS2_Customer WHERE KSCustomer_ID='YZ1'");
            Assert.Null(Y.EncryptReceiverInfo("", new orderSensitiveInfo { ReceiverName = "张三" }).ReceiverName);
        }
    }
}
