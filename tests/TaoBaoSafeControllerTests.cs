using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using PlatformStubs;
using Torvoza.Kingshop.Api.TaoBaoSafe;
using Xunit;
using T = Torvoza.Kingshop.SafeController.TaoBaoSafeController;

namespace Torvoza.Kingshop.SafeController.Tests
{
    /// <summary>TaoBao (1): TaoBaoSafeController.</summary>
    public class TaoBaoSafeControllerTests
    {
        private static readonly string[] F = { "ReceiverName", "ReceiverMobile", "ReceiverPhone", "ReceiverAddress", "BuyerNo", "BuyerAlipayNo", "BuyerEmail" };

        private static string P(int f, string e) => new[] { "张" + e, "1380000" + e.PadLeft(4, '0'), "010-" + e, "杭州市" + e + "号", "nick" + e, "ali" + e, e + "@mail.com" }[f];

        private static string Day(double days) => DateTime.Now.AddDays(days).ToString("yyyy-MM-dd HH:mm:ss");

        private static void Shop(string id, string key, double days = 30, int oms = 0) =>
            TestDb.Execute("INSERT INTO KS2_Customer (KSCustomer_ID, PlatformID, SessionKey, SessionKeyOverdue, SellerNo, IsOMSEncryption) VALUES (@p0,1,@p1,@p2,'nick',@p3)", id, key, Day(days), oms);

        private static void Ins(string id, string shop, string eOrder, string set = null)
        {
            TestDb.Execute("INSERT INTO KS2_RetailOrder (RetailOrderID, KSCustomer_ID, EOrderID) VALUES (@p0,@p1,@p2)", id, shop, eOrder);
            if (set != null) Set(id, set);
        }

        private static void Set(string id, string set) => TestDb.Execute("UPDATE KS2_RetailOrder SET " + set + " WHERE RetailOrderID=@p0", id);

        /// <summary>Caller table of orders "R"+e (EOrderID e) with plain values; stored without receiver fields.</summary>
        private static DataTable Make(string shop, params string[] es)
        {
            DataTable t = TestDb.Orders(new[] { "KSCustomer_ID", "EOrderID" });
            foreach (string f in F) { t.Columns.Add(f); t.Columns.Add(f + "Encrypt"); t.Columns.Add(f + "StringIndex"); }
            foreach (string e in es)
            {
                DataRow r = t.Rows.Add("R" + e, shop, e);
                for (int f = 0; f < F.Length; f++) r[F[f]] = P(f, e);
                Ins("R" + e, shop, e);
            }
            return t;
        }

        /// <summary>Stores the ciphertext. EncryptReceiverInfo leaves the address plain, so its ciphertext is made here in the platform's shape.</summary>
        private static DataTable Store(DataTable enc)
        {
            foreach (DataRow r in enc.Rows)
            {
                string id = r["RetailOrderID"].ToString(), a = r["ReceiverAddress"].ToString();
                foreach (string f in F) Set(id, f + "Encrypt='" + r[f + "Encrypt"] + "'");
                string key = TestDb.Scalar("SELECT SessionKey FROM KS2_Customer WHERE KSCustomer_ID=@p0", r["KSCustomer_ID"]).ToString();
                TestDb.Execute("UPDATE KS2_RetailOrder SET ReceiverAddressEncrypt=@p0 WHERE RetailOrderID=@p1", "~" + PlatformCipher.Index("taobao", a) + "~" + PlatformCipher.Seal("taobao", key, a) + "~", id);
            }
            return enc;
        }

        /// <summary>Orders encrypted by the controller and stored; the caller table with blank plain fields.</summary>
        private static DataTable Seed(string shop, params string[] es) => Blank(Store(T.EncryptReceiverInfo(Make(shop, es))));

        private static DataTable Blank(DataTable t)
        {
            DataTable c = t.Copy();
            foreach (DataRow r in c.Rows) foreach (string f in F) r[f] = "";
            return c;
        }

        private static void AssertPlain(DataRow r, int fields = 7)
        {
            for (int f = 0; f < fields; f++) Assert.Equal(P(f, r["RetailOrderID"].ToString().Substring(1)), r[F[f]].ToString());
        }

        private static void Platform(string no, string oaid, string name, string vm = null, string status = null, string shop = "T1") =>
            PlatformOrderStore.Add(new PlatformOrder { PlatformID = 1, OrderNo = no, KSCustomerID = shop, Oaid = oaid, ReceiverName = name, ReceiverMobile = "13900000" + no, ReceiverPhone = "0571-" + no, ReceiverAddress = name + "路", VirtualMobile = vm, TradeStatus = status });

        private static string[] Col(DataTable t, string col) => t.AsEnumerable().Select(r => r[col].ToString()).ToArray();

        [Fact]
        public void EncryptReceiverInfo_GivesCiphertextAndIndex_ThatDecryptBack()
        {
            TestDb.Fresh();
            Shop("T1", "tk");
            DataTable t = Make("T1", "101", "102");
            t.Columns.Add("IsOriginalReceiverPhone");
            t.Rows[1]["IsOriginalReceiverPhone"] = "1";
            DataTable enc = Store(T.EncryptReceiverInfo(t));
            Assert.Equal(P(0, "101"), t.Rows[0]["ReceiverName"]);
            Assert.Equal(P(3, "101"), enc.Rows[0]["ReceiverAddress"]); // no address ciphertext is kept
            for (int f = 0; f < F.Length; f++)
            {
                if (f == 3) continue;
                DataRow r = enc.Rows[0];
                Assert.Equal("", r[F[f]]);
                Assert.True(T.isEncryptData(r[F[f] + "Encrypt"].ToString(), f == 1 ? "phone" : "simple"));
                Assert.Equal(r[F[f] + "Encrypt"], r[F[f] + "StringIndex"]);
            }
            Assert.Equal(P(2, "102"), enc.Rows[1]["ReceiverPhone"]); // IsOriginal: left plain
            Assert.Equal("", enc.Rows[1]["ReceiverPhoneEncrypt"].ToString());

            DataTable back = Blank(enc);
            T.DecryptDataTableReceiverInfo(back);
            AssertPlain(back.Rows[0]);
            Assert.Equal(P(1, "102"), back.Rows[1]["ReceiverMobile"]);
        }

        [Fact]
        public void Decrypt_StoredCiphertext_ComesBackPlain_ThroughEveryOverload()
        {
            TestDb.Fresh();
            Shop("T1", "tk");
            DataTable t = Seed("T1", "201", "202");
            DataTable t2 = t.Copy(), t3 = t.Copy();
            T.DecryptDataTableReceiverInfo(t);
            AssertPlain(t.Rows[0]);
            AssertPlain(t.Rows[1]);
            AssertPlain(T.FinalDecryptReceiverInfo(t2, new Dictionary<string, string>()).Select("RetailOrderID='R202'")[0]);

            TestDb.InTransaction((db, conn, trans) =>
            {
                AssertPlain(T.DecryptReceiverInfo(t2, db, conn, trans).Select("RetailOrderID='R201'")[0]);
                t3.Rows[0]["ReceiverAddress"] = "原地址";
                T.DecryptDataTableReceiverInfo(t3, true, db, conn, trans);
                Assert.Equal("原地址", t3.Rows[0]["ReceiverAddress"]); // notProcessAddress
                Assert.Equal(P(0, "201"), t3.Rows[0]["ReceiverName"]);
            });
        }

        [Fact]
        public void Decrypt_OmsShop_GoesToTheThirdPartyService_OnlyWithOaidDecrypt()
        {
            TestDb.Fresh();
            Shop("O1", "ok", oms: 1);
            TestDb.Execute("INSERT INTO KS2_Options (KSCustomer_ID,[Key],[Data]) VALUES ('O1','KS2_AccessThridPartType','2')");
            DataTable t = Make("O1", "301", "302");
            DataTable enc = T.EncryptReceiverInfo(t);
            Assert.Equal(P(0, "301"), enc.Rows[0]["ReceiverName"]); // OMS shops are not encrypted here
            Assert.Equal("", enc.Rows[0]["ReceiverNameEncrypt"].ToString());
            Platform("301", null, "赵六", shop: "O1");
            Platform("302", null, "别家", shop: "O2");
            Set("R302", "ReceiverName='原名'");

            DataTable b = Blank(t);
            Assert.Equal("", T.DecryptReceiverInfo(b, false).Select("RetailOrderID='R301'")[0]["ReceiverName"].ToString());
            T.DecryptDataTableReceiverInfo(b);
            Assert.Equal(new[] { "赵六", "13900000301", "0571-301", "赵六路" }, F.Take(4).Select(f => b.Rows[0][f].ToString()).ToArray());
            Assert.Equal("原名", b.Rows[1]["ReceiverName"]); // the service finds no order of this shop
        }

        [Fact]
        public void Decrypt_Oaid_TakesThePlatformReceiver_AndSavesTheVirtualNumber()
        {
            TestDb.Fresh();
            Shop("T1", "tk");
            DataTable t = Seed("T1", "400"); // manually changed exchange order with ciphertext, read first
            Set("R400", "IsManualUpdateReceiverInfo=1, OrderType=1");
            t.Merge(Blank(Make("T1", "401", "402", "403", "404")));
            Set("R401", "OAID='oa1'");
            Set("R402", "OAID='oa2', OrderStatusID=8");
            Set("R403", "OAID='stale'");
            Platform("401", "oa1", "一", "13800000001-1234");
            Platform("402", "oa2", "二", "13800000002#2345");
            Platform("403", "oa3", "三", "13800000003-3456", "TRADE_FINISHED");
            Platform("404", "oa4", "四");

            Assert.Equal("", T.DecryptReceiverInfo(t, false).Select("RetailOrderID='R401'")[0]["ReceiverName"].ToString());
            T.DecryptDataTableReceiverInfo(t, false, (bool?)true);
            AssertPlain(t.Rows[0]);
            Assert.Equal(new[] { "一", "二", "三", "四" }, Col(t, "ReceiverName").Skip(1).ToArray());
            Assert.Equal(new[] { "13800000001-1234", "13800000002#2345", "13800000003-3456", "13900000404" }, Col(t, "ReceiverMobile").Skip(1).ToArray());

            DataTable s = TestDb.Query("SELECT RetailOrderID, EOrderID, Scene, Secret_no, Secret_no_days FROM KS2_RetailOrderSecretNo ORDER BY RetailOrderID");
            Assert.Equal(new[] { "R401|401|1004|13800000001-1234|30", "R402|402|2001|13800000002#2345|1", "R403|403|2001|13800000003-3456|1" },
                s.AsEnumerable().Select(r => string.Join("|", r.ItemArray)).ToArray());
        }

        [Fact]
        public void Decrypt_SingleField_FillsOnlyEmptyCellsOfThatField_UpToTakeNum()
        {
            TestDb.Fresh();
            Shop("T1", "tk");
            DataTable t = Seed("T1", "501", "502", "503");
            t.Rows[1]["ReceiverName"] = "已填";
            T.DecryptDataTableReceiverInfo(t, "ReceiverName", 1);
            Assert.Equal(new[] { P(0, "501"), "已填", "" }, Col(t, "ReceiverName"));
            Assert.Equal("", t.Rows[0]["ReceiverMobile"]);

            T.FinalDecryptDataTableReceiverInfo(t, new Dictionary<string, string> { { "fieldName", "ReceiverMobile" }, { "takeNum", "5" } });
            Assert.Equal(new[] { P(1, "501"), P(1, "502"), P(1, "503") }, Col(t, "ReceiverMobile"));
            Assert.Equal("", t.Rows[0]["ReceiverPhone"]);
        }

        [Fact]
        public void SessionKey_1OrMissing_80DaysToDecrypt_OneDayLeftToEncryptOrIndex()
        {
            TestDb.Fresh();
            foreach (string k in new[] { "1", "2", "3", "4" }) Shop("K" + k, k == "1" ? "1" : "k" + k);
            DataTable t = Seed("K1", "601");
            foreach (string k in new[] { "2", "3", "4" }) t.Merge(Seed("K" + k, "60" + k));
            TestDb.Execute("UPDATE KS2_Customer SET SessionKey=NULL WHERE KSCustomer_ID='K2'");
            TestDb.Execute("UPDATE KS2_Customer SET SessionKeyOverdue=@p0 WHERE KSCustomer_ID='K3'", Day(-79));
            TestDb.Execute("UPDATE KS2_Customer SET SessionKeyOverdue=@p0 WHERE KSCustomer_ID='K4'", Day(-81));
            T.DecryptDataTableReceiverInfo(t);
            Assert.Equal(new[] { "", "", P(0, "603"), "" }, Col(t, "ReceiverName"));

            Shop("K5", "k5", 0.5);
            Shop("K6", "k6");
            DataTable e = T.EncryptReceiverInfo(Make("K5", "605"));
            Assert.Equal(P(0, "605"), e.Rows[0]["ReceiverName"]);
            Assert.Equal("", e.Rows[0]["ReceiverNameEncrypt"].ToString());
            orderSensitiveInfo q = new orderSensitiveInfo { ReceiverName = "张三" };
            DataTable shops = TestDb.Orders(new[] { "KSCustomer_ID" }, new object[] { "x", "K5" });
            Assert.Null(T.CalculateStringIndex("", q, shops).ReceiverName);
            shops.Rows.Add("y", "K6");
            Assert.Equal(T.CalculateStringIndex("k6", q).ReceiverName, T.CalculateStringIndex("", q, shops).ReceiverName);
        }

        [Fact]
        public void Decrypt_SplitMergedExchangeAndLocalOrders_AskThePlatformByTheRealOrderNumber()
        {
            TestDb.Fresh();
            Shop("T1", "tk");
            DataTable t = Blank(Make("T1", "71", "72", "73", "74", "75", "76"));
            Set("R71", "EOrderID='98,100'");
            Set("R72", "OrderType=1, OldEOrderID='200,1000'");
            Ins("P73", "T1", "x", "OldEOrderID='300,3000'");
            Set("R73", "OrderType=1, IsSplit=1, SplitRetailOrderID='P73'");
            Ins("C74a", "T1", "y", "MergeRetailOrderID='R74', OldEOrderID='4000'");
            Ins("C74b", "T1", "z", "MergeRetailOrderID='R74', OldEOrderID='399'");
            Set("R74", "OrderType=1, IsMerge=1");
            Set("R75", "EOrderID='O75'");
            Ins("X75", "T1", "O75", "OrderType=1, OldEOrderID='5000'");
            Set("R76", "EOrderID='O76'");
            Ins("X76", "T1", "O76", "OldEOrderID='6000'"); // a local id whose row is no exchange order
            foreach (string no in new[] { "100", "1000", "3000", "4000", "5000", "6000" }) Platform(no, "g" + no, "真" + no);

            T.DecryptDataTableReceiverInfo(t);
            Assert.Equal(new[] { "真100", "真1000", "真3000", "真4000", "真5000", "真6000" }, Col(t, "ReceiverName"));
        }

        [Fact]
        public void Decrypt_MoreOrdersThanOneBatchOf20_AllComeBack()
        {
            TestDb.Fresh();
            Shop("T1", "tk");
            DataTable t = Seed("T1", Enumerable.Range(800, 45).Select(i => i.ToString()).ToArray());
            DataTable t2 = t.Copy();
            T.DecryptDataTableReceiverInfo(t); // OAID path, then plain decrypt
            T.FinalDecryptDataTableReceiverInfo(t2, new Dictionary<string, string>()); // plain decrypt only
            foreach (DataRow r in t.Rows.Cast<DataRow>().Concat(t2.Rows.Cast<DataRow>())) AssertPlain(r);
        }

        [Fact]
        public void Decrypt_LeavesRows_WithoutTaobaoRows_ShopId_EmptyCells_OrPlatformAnswer()
        {
            TestDb.Fresh();
            Shop("T1", "tk");
            Shop("B1", "bk");
            DataTable t = Seed("T1", "901");
            DataTable b = Seed("B1", "902");
            TestDb.Execute("UPDATE KS2_Customer SET KSCustomer_ID=' ' WHERE KSCustomer_ID='B1'");
            Set("R902", "KSCustomer_ID=' '");
            Ins("R903", "T1", "903", "OAID='gone', ReceiverName='原名'");

            t.Columns.Add("PlatformID");
            t.Rows[0]["PlatformID"] = "2";
            T.DecryptDataTableReceiverInfo(t);
            Assert.Equal("", t.Rows[0]["ReceiverName"]); // no row of platform 1
            t.Rows[0]["PlatformID"] = "1";
            t.Rows[0]["ReceiverName"] = "x";
            T.DecryptDataTableReceiverInfo(t, "ReceiverName", null);
            Assert.Equal("", t.Rows[0]["ReceiverMobile"]); // no empty cell of the field
            Assert.Empty(T.DecryptReceiverInfo(Make("T1")).Rows);

            T.DecryptDataTableReceiverInfo(b);
            Assert.Equal("", b.Rows[0]["ReceiverName"].ToString()); // blank shop id
            DataTable g = TestDb.Orders(new[] { "ReceiverName" }, new object[] { "R903", "" });
            T.DecryptDataTableReceiverInfo(g);
            Assert.Equal("原名", g.Rows[0]["ReceiverName"]); // the platform holds no such OAID or order
        }

        [Fact]
        public void CalculateStringIndex_EqualsTheStoredIndex_AndIsEncryptDataKnowsTheShapes()
        {
            TestDb.Fresh();
            Shop("T1", "tk");
            DataTable enc = T.EncryptReceiverInfo(Make("T1", "111"));
            DataRow r = enc.Rows[0];
            orderSensitiveInfo q = new orderSensitiveInfo { ReceiverName = P(0, "111"), ReceiverMobile = P(1, "111"), ReceiverPhone = P(2, "111") };
            foreach (orderSensitiveInfo i in new[] { T.CalculateStringIndex("tk", q), T.CalculateStringIndex("", q, false, enc) })
                Assert.Equal(new[] { r["ReceiverNameStringIndex"], r["ReceiverMobileStringIndex"], r["ReceiverPhoneStringIndex"] }, new object[] { i.ReceiverName, i.ReceiverMobile, i.ReceiverPhone });
            string name = r["ReceiverNameEncrypt"].ToString(), mobile = r["ReceiverMobileEncrypt"].ToString();
            Assert.True(T.isEncryptData(name));
            Assert.True(T.isEncryptData(mobile, "phone"));
            Assert.False(T.isEncryptData(mobile));
            Assert.False(T.isEncryptData(P(0, "111")));
        }

        [Fact]
        public void CentralCalculateStringIndex_FindsTheShopsOrdersByReceiver()
        {
            TestDb.Fresh();
            Shop("O1", "ok", oms: 1);
            TestDb.Execute("INSERT INTO KS2_Options (KSCustomer_ID,[Key],[Data]) VALUES ('O1','KS2_AccessThridPartType','1')");
            foreach (string[] o in new[] { new[] { "121", "O1", "张三" }, new[] { "122", "O1", "李四" }, new[] { "123", "O2", "张三" } })
                PlatformOrderStore.Add(new PlatformOrder { PlatformID = 1, OrderNo = o[0], KSCustomerID = o[1], ReceiverName = o[2], ReceiverMobile = "13500000000" });
            Assert.Equal(new[] { "121", "122" }, T.CentralCalculateStringIndex("O1", new orderSensitiveInfo { ReceiverMobile = "13500000000" }));
            Assert.Equal(new[] { "121" }, T.CentralCalculateStringIndex("O1", new orderSensitiveInfo { ReceiverMobile = "13500000000", ReceiverName = "张三" }));
        }
    }
}
