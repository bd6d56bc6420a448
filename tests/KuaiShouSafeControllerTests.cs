using System.Data;
using System.Linq;
using PlatformStubs;
using Torvoza.Kingshop.Api.CentralSafe;
using Xunit;
using static Torvoza.Kingshop.SafeController.Tests.CentralOrders;
using K = Torvoza.Kingshop.SafeController.KuaiShouSafeController;

namespace Torvoza.Kingshop.SafeController.Tests
{
    public class KuaiShouSafeControllerTests
    {
        private static DataTable Make(string shop, params string[] eOrderIds) => CentralOrders.Make("39", shop, eOrderIds);

        private static DataTable Seed(string shop, params string[] eOrderIds) => CentralOrders.Seed("39", K.EncryptReceiverInfo, shop, eOrderIds);

        [Fact]
        public void Decrypt_AllOverloads_GiveThePlainValues()
        {
            TestDb.Fresh();
            Shop("KS1", 39);
            DataTable a = Seed("KS1", "1001", "1002"), b = a.Copy(), c = a.Copy(), d = a.Copy();

            K.DecryptDataTableReceiverInfo(a);
            AssertPlain(a);
            AssertPlain(K.DecryptReceiverInfo(b));
            TestDb.InTransaction((db, conn, trans) =>
            {
                AssertPlain(K.DecryptReceiverInfo(c, db, conn, trans));
                K.DecryptDataTableReceiverInfo(d, true, db, conn, trans);
            });
            AssertPlain(d, 3);
            Assert.All(d.AsEnumerable(), r => Assert.Equal("", r["ReceiverAddress"]));
        }

        [Fact]
        public void Encrypt_GivesCiphertextAndIndex_ThatDecryptTurnsBack()
        {
            TestDb.Fresh();
            Shop("KS1", 39);
            DataTable t = Make("KS1", "1001", "1002");
            t.Rows[1]["ReceiverPhone"] = "";

            DataTable enc = K.EncryptReceiverInfo(t);

            Assert.All(t.AsEnumerable(), r => Assert.Equal("", r["ReceiverNameEncrypt"].ToString()));
            foreach (DataRow r in enc.Rows)
                foreach (string f in ReceiverFields.Where(f => r[f].ToString() != ""))
                {
                    string index = PlatformCipher.Index("Central39", r[f].ToString());
                    Assert.Matches("^#" + System.Text.RegularExpressions.Regex.Escape(index) + "#" + PlatformCipher.SealedPattern + "#$", r[f + "Encrypt"].ToString());
                    Assert.Equal(index, r[f + "StringIndex"]);
                }
            Assert.Equal("", enc.Rows[1]["ReceiverPhoneEncrypt"].ToString());
            Store(enc);
            DataTable back = Blank(t);
            K.DecryptDataTableReceiverInfo(back);
            Assert.Equal(t.Rows[0]["ReceiverPhone"], back.Rows[0]["ReceiverPhone"]);
            Assert.Equal(new[] { PlainValue(0, "1002"), PlainValue(1, "1002"), PlainValue(3, "1002") }, new[] { 0, 1, 3 }.Select(f => back.Rows[1][ReceiverFields[f]].ToString()));
        }

        [Fact]
        public void CalculateStringIndex_EqualsTheStoredIndex_AlsoWithoutShopId()
        {
            TestDb.Fresh();
            Shop("KS1", 39);
            DataRow stored = K.EncryptReceiverInfo(Make("KS1", "1001")).Rows[0];
            orderSensitiveInfo q = new orderSensitiveInfo { ReceiverName = PlainValue(0, "1001"), ReceiverMobile = PlainValue(1, "1001") };

            foreach (orderSensitiveInfo i in new[] { K.CalculateStringIndex("KS1", q), K.CalculateStringIndex(" ", q) })
            {
                Assert.Equal(stored["ReceiverNameStringIndex"], i.ReceiverName);
                Assert.Equal(stored["ReceiverMobileStringIndex"], i.ReceiverMobile);
            }
        }

        [Fact]
        public void TenPerBatch_23Orders_AllEncryptedAndDecrypted()
        {
            TestDb.Fresh();
            Shop("KS1", 39);
            string[] ids = Enumerable.Range(1001, 23).Select(i => i.ToString()).ToArray();
            DataTable t = Seed("KS1", ids);

            Assert.Equal(23, TestDb.Query("SELECT 1 FROM KS2_RetailOrder WHERE ReceiverAddressEncrypt LIKE '#%#'").Rows.Count);
            K.DecryptDataTableReceiverInfo(t);
            AssertPlain(t);
        }

        [Fact]
        public void Decrypt_MergedAndExchangeOrders_UseTheParentsCiphertext()
        {
            TestDb.Fresh();
            Shop("KS1", 39);
            Seed("KS1", "2002", "3001");
            // Merged (first id has no order, the second has), exchange (OrderType 1, OldEOrderID), non-numeric id
            DataTable t = Seed("KS1", "9999,2002", "X3001", "ABC");
            TestDb.Execute("UPDATE KS2_RetailOrder SET OrderType=1, OldEOrderID='3001,3002' WHERE RetailOrderID='RX3001'");

            K.DecryptDataTableReceiverInfo(t);

            for (int f = 0; f < 4; f++)
            {
                Assert.Equal(PlainValue(f, "2002"), t.Rows[0][ReceiverFields[f]]);
                Assert.Equal(PlainValue(f, "3001"), t.Rows[1][ReceiverFields[f]]);
                Assert.Equal("", t.Rows[2][ReceiverFields[f]].ToString());
            }
        }

        [Fact]
        public void Encrypt_KeepsOriginalFlaggedFields_AndSkipsOmsShops()
        {
            TestDb.Fresh();
            Shop("KS1", 39);
            Shop("KS2", 39, 1);
            DataTable t = Make("KS1", "1001");
            t.Merge(Make("KS2", "1002"));
            t.Columns.Add("IsOriginalReceiverName");
            t.Columns.Add("IsOriginalAddress");
            t.Rows[0]["IsOriginalReceiverName"] = "1";
            t.Rows[0]["IsOriginalAddress"] = "true";

            DataTable enc = K.EncryptReceiverInfo(t);

            Assert.Equal(new[] { false, true, true, false }, ReceiverFields.Select(f => enc.Rows[0][f + "Encrypt"].ToString().StartsWith("#")));
            Assert.All(ReceiverFields, f => Assert.Equal("", enc.Rows[1][f + "Encrypt"].ToString()));
        }

        [Fact]
        public void EarlyReturns_OtherPlatform_EmptyTable_NoShop_EmptyAnswer()
        {
            TestDb.Fresh();
            Shop("KS1", 39);
            Shop("XD1", 36);
            DataTable t = Seed("KS1", "1001");
            t.Rows[0]["PlatformID"] = "1";
            K.DecryptDataTableReceiverInfo(t);
            Assert.Equal("", t.Rows[0]["ReceiverName"]);

            DataTable empty = Make("KS1");
            K.DecryptDataTableReceiverInfo(empty);
            Assert.Empty(K.EncryptReceiverInfo(empty).Rows);
            Assert.Equal("", K.EncryptReceiverInfo(Make("XD1", "1002")).Rows[0]["ReceiverNameEncrypt"].ToString());

            // The service cannot open the stored value: the stored plain value stays
            TestDb.Execute("UPDATE KS2_RetailOrder SET ReceiverName='张*', ReceiverNameEncrypt='#bad#bad#' WHERE RetailOrderID='R1001'");
            t.Rows[0]["PlatformID"] = "39";
            K.DecryptDataTableReceiverInfo(t);
            Assert.Equal("张*", t.Rows[0]["ReceiverName"]);
            Assert.Equal(PlainValue(1, "1001"), t.Rows[0]["ReceiverMobile"]);

            TestDb.Execute("DELETE FROM KS2_Customer WHERE KSCustomer_ID='KS1'");
            orderSensitiveInfo none = K.CalculateStringIndex("", new orderSensitiveInfo { ReceiverName = "张三" });
            Assert.Null(none.ReceiverName);
        }
    }
}
