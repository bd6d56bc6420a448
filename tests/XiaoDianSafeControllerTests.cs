using System.Collections.Generic;
using System.Data;
using System.Linq;
using PlatformStubs;
using Torvoza.Kingshop.Api.CentralSafe;
using Xunit;
using static Torvoza.Kingshop.SafeController.Tests.CentralOrders;
using X = Torvoza.Kingshop.SafeController.XiaoDianSafeController;

namespace Torvoza.Kingshop.SafeController.Tests
{
    public class XiaoDianSafeControllerTests
    {
        private static DataTable Make(string shop, params string[] eOrderIds) => CentralOrders.Make("36", shop, eOrderIds);

        private static DataTable Seed(string shop, params string[] eOrderIds) => CentralOrders.Seed("36", X.EncryptReceiverInfo, shop, eOrderIds);

        /// <summary>The EOrderID lists of the XiaoDianOrdeReportList reports received, each checked for shop XD1 and type 5.</summary>
        private static List<List<string>> Reports()
        {
            List<List<string>> all = new List<List<string>>();
            foreach (var kv in PlatformOrderStore.Received.Where(kv => kv.Key == "XiaoDianOrdeReportList"))
            {
                var (shop, ids, type) = ((string, List<string>, int))kv.Value;
                Assert.Equal(("XD1", 5), (shop, type));
                all.Add(ids);
            }
            PlatformOrderStore.Received.Clear();
            return all;
        }

        [Fact]
        public void Decrypt_AllOverloads_ReportOnlyRealDecrypts()
        {
            TestDb.Fresh();
            Shop("XD1", 36);
            DataTable a = Seed("XD1", "1001", "1002"), b = a.Copy(), c = a.Copy(), d = a.Copy(), e = a.Copy();

            X.DecryptDataTableReceiverInfo(a);
            AssertPlain(a);
            Assert.Equal(new[] { new List<string> { "1001", "1002" } }, Reports());
            X.DecryptDataTableReceiverInfo(b, false, false, new Dictionary<string, object> { { "isrealdecrypt", "0" } });
            AssertPlain(b);
            AssertPlain(X.DecryptReceiverInfo(c, true));
            Assert.Empty(Reports());
            TestDb.InTransaction((db, conn, trans) =>
            {
                X.DecryptDataTableReceiverInfo(d, true, false, db, conn, trans);
                AssertPlain(X.DecryptReceiverInfo(e, false, null, db, conn, trans));
            });
            AssertPlain(d, 3);
            Assert.All(d.AsEnumerable(), r => Assert.Equal("", r["ReceiverAddress"]));
            Assert.Equal(2, Reports().Count);
        }

        [Fact]
        public void Encrypt_GivesCiphertextAndIndex_ThatDecryptTurnsBack()
        {
            TestDb.Fresh();
            Shop("XD1", 36);
            DataTable t = Make("XD1", "1001", "1002");
            t.Rows[1]["ReceiverPhone"] = "";

            DataTable enc = X.EncryptReceiverInfo(t);

            Assert.All(t.AsEnumerable(), r => Assert.Equal("", r["ReceiverNameEncrypt"].ToString()));
            foreach (DataRow r in enc.Rows)
                foreach (string f in ReceiverFields.Where(f => r[f].ToString() != ""))
                {
                    string index = PlatformCipher.Index("Central36", r[f].ToString());
                    Assert.Matches("^#" + System.Text.RegularExpressions.Regex.Escape(index) + "#" + PlatformCipher.SealedPattern + "#$", r[f + "Encrypt"].ToString());
                    Assert.Equal(index, r[f + "StringIndex"]);
                }
            Assert.Equal("", enc.Rows[1]["ReceiverPhoneEncrypt"].ToString());
            Store(enc);
            DataTable back = Blank(t);
            X.DecryptDataTableReceiverInfo(back);
            Assert.Equal(t.Rows[0]["ReceiverPhone"], back.Rows[0]["ReceiverPhone"]);
            Assert.Equal(new[] { PlainValue(0, "1002"), PlainValue(1, "1002"), PlainValue(3, "1002") }, new[] { 0, 1, 3 }.Select(f => back.Rows[1][ReceiverFields[f]].ToString()));
        }

        [Fact]
        public void CalculateStringIndex_AndGetIndexData_GiveTheStoredIndex()
        {
            TestDb.Fresh();
            Shop("XD1", 36);
            DataRow stored = X.EncryptReceiverInfo(Make("XD1", "1001")).Rows[0];
            orderSensitiveInfo q = new orderSensitiveInfo { ReceiverName = PlainValue(0, "1001"), ReceiverAddress = PlainValue(3, "1001") };

            foreach (orderSensitiveInfo i in new[] { X.CalculateStringIndex("XD1", q), X.CalculateStringIndex("", q) })
            {
                Assert.Equal(stored["ReceiverNameStringIndex"], i.ReceiverName);
                Assert.Equal(stored["ReceiverAddressStringIndex"], i.ReceiverAddress);
            }
            Assert.Equal(stored["ReceiverNameStringIndex"], X.GetIndexData(stored["ReceiverNameEncrypt"].ToString()));
            Assert.Equal(new[] { "abc", "", "", "" }, new[] { "$abc$def$", "##x#", "#abc", "" }.Select(X.GetIndexData));
        }

        [Fact]
        public void TenPerBatch_11Orders_ReportedAs10And1_AllDecrypted_ExtensionAddedOnce()
        {
            TestDb.Fresh();
            Shop("XD1", 36);
            string[] ids = Enumerable.Range(1001, 11).Select(i => i.ToString()).ToArray();
            DataTable t = Make("XD1", ids);
            t.Rows[0]["ReceiverMobile"] = "13800001001-1234";
            Store(X.EncryptReceiverInfo(t));
            t = Blank(t);
            Assert.Equal(11, TestDb.Query("SELECT 1 FROM KS2_RetailOrder WHERE ReceiverMobileEncrypt LIKE '#%#'").Rows.Count);

            X.DecryptDataTableReceiverInfo(t);

            // the extension is added once, also for an order of the first batch
            Assert.Equal(PlainValue(0, "1001") + "[1234]", t.Rows[0]["ReceiverName"]);
            Assert.Equal(PlainValue(3, "1001") + "[1234]", t.Rows[0]["ReceiverAddress"]);
            t.Rows.RemoveAt(0);
            AssertPlain(t);
            Assert.Equal(new[] { ids.Take(10).ToList(), ids.Skip(10).ToList() }, Reports());
        }

        [Fact]
        public void Decrypt_ParentOrders_CancelledSkipped_ReShipment_Repair_Extension()
        {
            TestDb.Fresh();
            Shop("XD1", 36);
            DataTable parents = Make("XD1", "6001", "6002", "5001", "7000", "7001");
            parents.Rows[4]["ReceiverAddress"] = "";
            Store(X.EncryptReceiverInfo(parents));
            DataTable t = Make("XD1", "6001,6002", "S5001", "7001,A", "7001,B", "1888");
            t.Rows[4]["ReceiverMobile"] = "13800001888-1234";
            Store(X.EncryptReceiverInfo(t));
            t = Blank(t);
            TestDb.Execute("UPDATE KS2_RetailOrder SET OrderStatusID=9 WHERE RetailOrderID='R6001'");
            TestDb.Execute("UPDATE KS2_RetailOrder SET OrderType=1, OldEOrderID='5001' WHERE RetailOrderID='RS5001'");
            TestDb.Execute("UPDATE KS2_RetailOrder SET OldEOrderID='7000' WHERE RetailOrderID='R7001'");
            TestDb.Execute("UPDATE KS2_RetailOrder SET OrderType=2 WHERE RetailOrderID='R7001,B'");
            PlatformOrderStore.Received.Clear();

            X.DecryptDataTableReceiverInfo(t);

            for (int f = 0; f < 4; f++)
            {
                Assert.Equal(PlainValue(f, "6002"), t.Rows[0][ReceiverFields[f]]);
                Assert.Equal(PlainValue(f, "5001"), t.Rows[1][ReceiverFields[f]]);
                Assert.Equal(PlainValue(f, "7000"), t.Rows[2][ReceiverFields[f]]);
                Assert.Equal(f < 3 ? PlainValue(f, "7001") : PlainValue(f, "7001,B"), t.Rows[3][ReceiverFields[f]]);
            }
            Assert.Equal(PlainValue(0, "1888") + "[1234]", t.Rows[4]["ReceiverName"]);
            Assert.Equal(PlainValue(3, "1888") + "[1234]", t.Rows[4]["ReceiverAddress"]);
            Assert.Equal(new[] { new List<string> { "6002", "5001", "7000", "7001", "1888" } }, Reports());
        }

        [Fact]
        public void Encrypt_KeepsOriginalFlaggedFields_SkipsOmsShops_BlanksSplitChildren()
        {
            TestDb.Fresh();
            Shop("XD1", 36);
            Shop("XD2", 36, 1);
            DataTable t = Make("XD1", "1001", "1003");
            t.Merge(Make("XD2", "1002"));
            t.Columns.Add("IsOriginalReceiverName");
            t.Columns.Add("IsOriginalAddress");
            t.Rows[0]["IsOriginalReceiverName"] = "1";
            t.Rows[0]["IsOriginalAddress"] = "true";
            t.Rows[1]["ReceiverNameEncrypt"] = t.Rows[1]["ReceiverNameStringIndex"] = "#old#old#";
            TestDb.Execute("UPDATE KS2_RetailOrder SET SplitRetailOrderID='R1001' WHERE RetailOrderID='R1003'");

            DataTable enc = X.EncryptReceiverInfo(t);

            Assert.Equal(new[] { false, true, true, false }, ReceiverFields.Select(f => enc.Rows[0][f + "Encrypt"].ToString().StartsWith("#")));
            Assert.All(ReceiverFields, f => Assert.Equal("", enc.Rows[1][f + "Encrypt"].ToString() + enc.Rows[1][f + "StringIndex"]));
            Assert.All(ReceiverFields, f => Assert.Equal("", enc.Rows[2][f + "Encrypt"].ToString()));
        }

        [Fact]
        public void EarlyReturns_OtherPlatform_EmptyTable_NoShop_EmptyAnswer()
        {
            TestDb.Fresh();
            Shop("XD1", 36);
            Shop("KS1", 39);
            DataTable t = Seed("XD1", "1001");
            t.Rows[0]["PlatformID"] = "39";
            X.DecryptDataTableReceiverInfo(t);
            Assert.Equal("", t.Rows[0]["ReceiverName"]);

            DataTable empty = Make("XD1");
            X.DecryptDataTableReceiverInfo(empty);
            Assert.Empty(X.EncryptReceiverInfo(empty).Rows);
            Assert.Equal("", X.EncryptReceiverInfo(Make("KS1", "1002")).Rows[0]["ReceiverNameEncrypt"].ToString());

            // The service cannot open the stored value: the stored plain value stays
            TestDb.Execute("UPDATE KS2_RetailOrder SET ReceiverName='张*', ReceiverNameEncrypt='#bad#bad#' WHERE RetailOrderID='R1001'");
            t.Rows[0]["PlatformID"] = "36";
            X.DecryptDataTableReceiverInfo(t);
            Assert.Equal("张*", t.Rows[0]["ReceiverName"]);
            Assert.Equal(PlainValue(1, "1001"), t.Rows[0]["ReceiverMobile"]);

            TestDb.Execute("DELETE FROM KS2_Customer WHERE KSCustomer_ID='XD1'");
            Assert.Null(X.CalculateStringIndex("", new orderSensitiveInfo { ReceiverName = "张三" }).ReceiverName);
        }
    }
}
