/*
 * Checks the TaoBao receiver-info controller against a test database and a stubbed platform order
 * store. Helpers build caller tables whose plain values come from each order number and insert
 * matching KS2_RetailOrder rows. They then run the controller's encryption, store the ciphertext
 * and blank the plain cells, so each decrypt test starts from stored ciphertext alone. Every test
 * calls TestDb.Fresh and registers shops with Shop before seeding, because Store reads the shop's
 * session key. Platform adds orders for the OAID, exchange and third-party paths, and the
 * assertions compare cells with values rebuilt by PlainValue.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using PlatformStubs;
using Torvoza.Kingshop.Api.TaoBaoSafe;
using Xunit;

namespace Torvoza.Kingshop.SafeController.Tests
{
    /// <summary>TaoBao (1): TaoBaoSafeController.</summary>
    public class TaoBaoSafeControllerTests
    {
        /// <summary>
        /// The order matters: index i here pairs with index i in PlainValue and AssertPlain. Index
        /// 1 is the mobile, which is checked with the "phone" shape, and index 3 is the address.
        /// </summary>
        private static readonly string[] SensitiveFields = { "ReceiverName", "ReceiverMobile", "ReceiverPhone", "ReceiverAddress", "BuyerNo", "BuyerAlipayNo", "BuyerEmail" };

        /// <summary>
        /// Gives a fixed plain value for each field index and order number, so any row can be
        /// checked from its RetailOrderID alone. For example, field 1 of "101" is "1380000" +
        /// "0101" = "13800000101". An index above 6 throws.
        /// </summary>
        private static string PlainValue(int field, string eOrderID)
        {
            string[] values = { "张" + eOrderID, "1380000" + eOrderID.PadLeft(4, '0'), "010-" + eOrderID, "杭州市" + eOrderID + "号", "nick" + eOrderID, "ali" + eOrderID, eOrderID + "@mail.com" };
            return values[field];
        }

        private static string DateFromNow(double days)
        {
            // Negative days give a past time, which the session-key tests use to make a key
            // already overdue.
            return DateTime.Now.AddDays(days).ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Registers a platform-1 shop whose key expires overdueDays from now, 30 days ahead by
        /// default. isOMSEncryption 1 marks a shop whose encryption and decryption the OMS test
        /// expects to go elsewhere.
        /// </summary>
        private static void Shop(string ksCustomerID, string sessionKey, double overdueDays = 30, int isOMSEncryption = 0)
        {
            TestDb.Execute("INSERT INTO KS2_Customer (KSCustomer_ID, PlatformID, SessionKey, SessionKeyOverdue, SellerNo, IsOMSEncryption) VALUES (@p0,1,@p1,@p2,'nick',@p3)", ksCustomerID, sessionKey, DateFromNow(overdueDays), isOMSEncryption);
        }

        private static void InsertOrder(string retailOrderID, string ksCustomerID, string eOrderID, string set = null)
        {
            TestDb.Execute("INSERT INTO KS2_RetailOrder (RetailOrderID, KSCustomer_ID, EOrderID) VALUES (@p0,@p1,@p2)", retailOrderID, ksCustomerID, eOrderID);
            // set is an optional SQL SET fragment applied after the insert, such as "OAID='oa1'".
            if (set != null)
            {
                UpdateOrder(retailOrderID, set);
            }
        }

        private static void UpdateOrder(string retailOrderID, string set)
        {
            // set is placed into the SQL text as it stands, so callers pass column=value pairs
            // with quoted literals.
            TestDb.Execute("UPDATE KS2_RetailOrder SET " + set + " WHERE RetailOrderID=@p0", retailOrderID);
        }

        /// <summary>Caller table of orders "R"+eOrderID with plain values; stored without receiver fields.</summary>
        private static DataTable Make(string ksCustomerID, params string[] eOrderIDs)
        {
            // Rows.Add below fills RetailOrderID first, then these two columns, so the table
            // returned by TestDb.Orders leads with RetailOrderID.
            DataTable retailOrderData = TestDb.Orders(new[] { "KSCustomer_ID", "EOrderID" });
            // Each field gets three columns: the plain value, its Encrypt ciphertext and its
            // StringIndex search index. The last two are filled by the controller.
            foreach (string fieldName in SensitiveFields)
            {
                retailOrderData.Columns.Add(fieldName);
                retailOrderData.Columns.Add(fieldName + "Encrypt");
                retailOrderData.Columns.Add(fieldName + "StringIndex");
            }
            foreach (string eOrderID in eOrderIDs)
            {
                DataRow dr = retailOrderData.Rows.Add("R" + eOrderID, ksCustomerID, eOrderID);
                for (int i = 0; i < SensitiveFields.Length; i++)
                {
                    dr[SensitiveFields[i]] = PlainValue(i, eOrderID);
                }
                // The stored row holds only the ids, so a later decrypt can only succeed from
                // ciphertext saved by Store or from the platform.
                InsertOrder("R" + eOrderID, ksCustomerID, eOrderID);
            }
            return retailOrderData;
        }

        /// <summary>Stores the ciphertext. EncryptReceiverInfo leaves the address plain, so its ciphertext is made here in the platform's shape.</summary>
        private static DataTable Store(DataTable encryptDt)
        {
            // For each encrypted row, every field's ciphertext is copied into the stored order,
            // and then the address column is overwritten.
            foreach (DataRow dr in encryptDt.Rows)
            {
                string retailOrderID = dr["RetailOrderID"].ToString();
                string address = dr["ReceiverAddress"].ToString();
                foreach (string fieldName in SensitiveFields)
                {
                    TestDb.Execute("UPDATE KS2_RetailOrder SET " + fieldName + "Encrypt=@p1 WHERE RetailOrderID=@p0", retailOrderID, dr[fieldName + "Encrypt"].ToString());
                }
                // The address is sealed with the shop's own session key, so Shop must have run for
                // this KSCustomer_ID.
                string sessionKey = TestDb.Scalar("SELECT SessionKey FROM KS2_Customer WHERE KSCustomer_ID=@p0", dr["KSCustomer_ID"]).ToString();
                // The address ciphertext is stored as "~" + index + "~" + sealed text + "~".
                TestDb.Execute("UPDATE KS2_RetailOrder SET ReceiverAddressEncrypt=@p0 WHERE RetailOrderID=@p1", "~" + PlatformCipher.Index("taobao", address) + "~" + PlatformCipher.Seal("taobao", sessionKey, address) + "~", retailOrderID);
            }
            return encryptDt;
        }

        /// <summary>Orders encrypted by the controller and stored; the caller table with blank plain fields.</summary>
        private static DataTable Seed(string ksCustomerID, params string[] eOrderIDs)
        {
            // Chains Make, the controller's encryption, Store and Blank. The caller gets rows with
            // empty plain cells, while the Encrypt and StringIndex columns stay filled.
            return Blank(Store(TaoBaoSafeController.EncryptReceiverInfo(Make(ksCustomerID, eOrderIDs))));
        }

        private static DataTable Blank(DataTable retailOrderData)
        {
            // Copy leaves the input table untouched, so a test can keep both the encrypted and the
            // blanked tables.
            DataTable blankData = retailOrderData.Copy();
            foreach (DataRow dr in blankData.Rows)
            {
                foreach (string fieldName in SensitiveFields)
                {
                    dr[fieldName] = "";
                }
            }
            return blankData;
        }

        /// <summary>
        /// Rebuilds the expected value from RetailOrderID without its leading "R". The default of 7
        /// checks every sensitive field.
        /// </summary>
        private static void AssertPlain(DataRow dr, int fieldCount = 7)
        {
            for (int i = 0; i < fieldCount; i++)
            {
                Assert.Equal(PlainValue(i, dr["RetailOrderID"].ToString().Substring(1)), dr[SensitiveFields[i]].ToString());
            }
        }

        private static void Platform(string orderNo, string oaid, string name, string virtualMobile = null, string tradeStatus = null, string ksCustomerID = "T1")
        {
            // The platform's receiver is built from orderNo. For orderNo "404" and name "四", the
            // mobile is "13900000404", the phone "0571-404" and the address "四路".
            PlatformOrderStore.Add(new PlatformOrder { PlatformID = 1, OrderNo = orderNo, KSCustomerID = ksCustomerID, Oaid = oaid, ReceiverName = name, ReceiverMobile = "13900000" + orderNo, ReceiverPhone = "0571-" + orderNo, ReceiverAddress = name + "路", VirtualMobile = virtualMobile, TradeStatus = tradeStatus });
        }

        private static string[] ColumnValues(DataTable retailOrderData, string columnName)
        {
            // Returns the column's values as strings in row order, for comparing a whole column at
            // once.
            return retailOrderData.AsEnumerable().Select(r => r[columnName].ToString()).ToArray();
        }

        [Fact]
        public void EncryptReceiverInfo_GivesCiphertextAndIndex_ThatDecryptBack()
        {
            // Encryption must leave the caller's table plain. The returned table must blank each
            // field except the address, carry ciphertext equal to its index, and skip the phone of
            // a row flagged IsOriginalReceiverPhone.
            TestDb.Fresh();
            Shop("T1", "tk");
            DataTable retailOrderData = Make("T1", "101", "102");
            retailOrderData.Columns.Add("IsOriginalReceiverPhone");
            // Only order 102 is flagged, so only its phone is expected to stay plain.
            retailOrderData.Rows[1]["IsOriginalReceiverPhone"] = "1";
            DataTable encryptDt = Store(TaoBaoSafeController.EncryptReceiverInfo(retailOrderData));
            Assert.Equal(PlainValue(0, "101"), retailOrderData.Rows[0]["ReceiverName"]);
            Assert.Equal(PlainValue(3, "101"), encryptDt.Rows[0]["ReceiverAddress"]); // no address ciphertext is kept
            for (int i = 0; i < SensitiveFields.Length; i++)
            {
                if (i == 3)
                {
                    continue;
                }
                DataRow dr = encryptDt.Rows[0];
                Assert.Equal("", dr[SensitiveFields[i]]);
                // Index 1, the mobile, is checked with the "phone" shape; every other field is
                // checked with "simple".
                Assert.True(TaoBaoSafeController.isEncryptData(dr[SensitiveFields[i] + "Encrypt"].ToString(), i == 1 ? "phone" : "simple"));
                // For these fields the expected StringIndex is the ciphertext itself.
                Assert.Equal(dr[SensitiveFields[i] + "Encrypt"], dr[SensitiveFields[i] + "StringIndex"]);
            }
            Assert.Equal(PlainValue(2, "102"), encryptDt.Rows[1]["ReceiverPhone"]); // IsOriginal: left plain
            Assert.Equal("", encryptDt.Rows[1]["ReceiverPhoneEncrypt"].ToString());

            // Decrypting a blanked copy must restore every field of row 101, as well as row 102's
            // mobile.
            DataTable back = Blank(encryptDt);
            TaoBaoSafeController.DecryptDataTableReceiverInfo(back);
            AssertPlain(back.Rows[0]);
            Assert.Equal(PlainValue(1, "102"), back.Rows[1]["ReceiverMobile"]);
        }

        [Fact]
        public void Decrypt_StoredCiphertext_ComesBackPlain_ThroughEveryOverload()
        {
            TestDb.Fresh();
            Shop("T1", "tk");
            DataTable retailOrderData = Seed("T1", "201", "202");
            // Separate copies make each overload start from the same blank cells.
            DataTable finalData = retailOrderData.Copy();
            DataTable addressKept = retailOrderData.Copy();
            TaoBaoSafeController.DecryptDataTableReceiverInfo(retailOrderData);
            AssertPlain(retailOrderData.Rows[0]);
            AssertPlain(retailOrderData.Rows[1]);
            AssertPlain(TaoBaoSafeController.FinalDecryptReceiverInfo(finalData, new Dictionary<string, string>()).Select("RetailOrderID='R202'")[0]);

            // InTransaction hands db, conn and trans to the lambda, and the overloads that take
            // them are called inside it.
            TestDb.InTransaction((db, conn, trans) =>
            {
                AssertPlain(TaoBaoSafeController.DecryptReceiverInfo(finalData, db, conn, trans).Select("RetailOrderID='R201'")[0]);
                addressKept.Rows[0]["ReceiverAddress"] = "原地址";
                // With the notProcessAddress argument true, the preset address must survive while
                // the name is still decrypted.
                TaoBaoSafeController.DecryptDataTableReceiverInfo(addressKept, true, db, conn, trans);
                Assert.Equal("原地址", addressKept.Rows[0]["ReceiverAddress"]); // notProcessAddress
                Assert.Equal(PlainValue(0, "201"), addressKept.Rows[0]["ReceiverName"]);
            });
        }

        [Fact]
        public void Decrypt_OmsShop_GoesToTheThirdPartyService_OnlyWithOaidDecrypt()
        {
            TestDb.Fresh();
            // Shop O1 is marked OMS, and its KS2_AccessThridPartType option is set to 2.
            Shop("O1", "ok", isOMSEncryption: 1);
            TestDb.Execute("INSERT INTO KS2_Options (KSCustomer_ID,[Key],[Data]) VALUES ('O1','KS2_AccessThridPartType','2')");
            DataTable retailOrderData = Make("O1", "301", "302");
            DataTable encryptDt = TaoBaoSafeController.EncryptReceiverInfo(retailOrderData);
            Assert.Equal(PlainValue(0, "301"), encryptDt.Rows[0]["ReceiverName"]); // OMS shops are not encrypted here
            Assert.Equal("", encryptDt.Rows[0]["ReceiverNameEncrypt"].ToString());
            // Platform order 301 belongs to O1, while 302 belongs to O2. R302's stored name '原名'
            // is what should come back for it.
            Platform("301", null, "赵六", ksCustomerID: "O1");
            Platform("302", null, "别家", ksCustomerID: "O2");
            UpdateOrder("R302", "ReceiverName='原名'");

            DataTable blankData = Blank(retailOrderData);
            // With the false argument the service is not asked, so R301's name stays empty.
            Assert.Equal("", TaoBaoSafeController.DecryptReceiverInfo(blankData, false).Select("RetailOrderID='R301'")[0]["ReceiverName"].ToString());
            TaoBaoSafeController.DecryptDataTableReceiverInfo(blankData);
            // Row 301 takes the platform's name, mobile, phone and address, the last being the
            // name plus "路".
            Assert.Equal(new[] { "赵六", "13900000301", "0571-301", "赵六路" }, SensitiveFields.Take(4).Select(f => blankData.Rows[0][f].ToString()).ToArray());
            Assert.Equal("原名", blankData.Rows[1]["ReceiverName"]); // the service finds no order of this shop
        }

        [Fact]
        public void Decrypt_Oaid_TakesThePlatformReceiver_AndSavesTheVirtualNumber()
        {
            TestDb.Fresh();
            Shop("T1", "tk");
            // Row 400 has ciphertext and is a manually updated exchange order, and it must still
            // decrypt from its ciphertext. Rows 401–404 have no ciphertext, so they can only be
            // filled from the platform.
            DataTable retailOrderData = Seed("T1", "400"); // manually changed exchange order with ciphertext, read first
            UpdateOrder("R400", "IsManualUpdateReceiverInfo=1, OrderType=1");
            retailOrderData.Merge(Blank(Make("T1", "401", "402", "403", "404")));
            UpdateOrder("R401", "OAID='oa1'");
            // Order 402 also gets OrderStatusID 8. Order 403 keeps an OAID that differs from the
            // platform's oa3, and its platform trade is TRADE_FINISHED.
            UpdateOrder("R402", "OAID='oa2', OrderStatusID=8");
            UpdateOrder("R403", "OAID='stale'");
            Platform("401", "oa1", "一", "13800000001-1234");
            Platform("402", "oa2", "二", "13800000002#2345");
            Platform("403", "oa3", "三", "13800000003-3456", "TRADE_FINISHED");
            Platform("404", "oa4", "四");

            // As in the OMS test, the false argument leaves the OAID rows blank.
            Assert.Equal("", TaoBaoSafeController.DecryptReceiverInfo(retailOrderData, false).Select("RetailOrderID='R401'")[0]["ReceiverName"].ToString());
            // The cast to bool? selects the three-argument overload, passing false and then true.
            TaoBaoSafeController.DecryptDataTableReceiverInfo(retailOrderData, false, (bool?)true);
            AssertPlain(retailOrderData.Rows[0]);
            // Skip(1) drops row 400, which is first in the merged table.
            Assert.Equal(new[] { "一", "二", "三", "四" }, ColumnValues(retailOrderData, "ReceiverName").Skip(1).ToArray());
            // A row with a virtual mobile takes that number as its mobile. Row 404 has none, so it
            // takes the platform mobile.
            Assert.Equal(new[] { "13800000001-1234", "13800000002#2345", "13800000003-3456", "13900000404" }, ColumnValues(retailOrderData, "ReceiverMobile").Skip(1).ToArray());

            DataTable secretNo = TestDb.Query("SELECT RetailOrderID, EOrderID, Scene, Secret_no, Secret_no_days FROM KS2_RetailOrderSecretNo ORDER BY RetailOrderID");
            // Only rows with a virtual number get a secret-number row. 401 is expected with scene
            // 1004 and 30 days; 402 and 403 are expected with scene 2001 and 1 day.
            Assert.Equal(new[] { "R401|401|1004|13800000001-1234|30", "R402|402|2001|13800000002#2345|1", "R403|403|2001|13800000003-3456|1" },
                secretNo.AsEnumerable().Select(r => string.Join("|", r.ItemArray)).ToArray());
        }

        [Fact]
        public void Decrypt_ExchangeOaid_ResendOrderInAFullBatchOf20_TakesThePlatformReceiver()
        {
            TestDb.Fresh();
            Shop("T1", "tk");
            DataTable retailOrderData = Make("T1", "990");
            // R990 is an exchange order whose old order 9900 is on the platform, and its stored
            // and caller names are the masked '张*'.
            UpdateOrder("R990", "OrderType=1, OldEOrderID='9900', ReceiverName='张*'");
            retailOrderData.Rows[0]["ReceiverName"] = "张*";
            // Twenty seeded orders follow R990, making 21 rows, one more than a batch of 20.
            retailOrderData.Merge(Seed("T1", Enumerable.Range(1000, 20).Select(i => i.ToString()).ToArray()));
            Platform("9900", "oa9900", "补寄");

            TaoBaoSafeController.DecryptDataTableReceiverInfo(retailOrderData, new Dictionary<string, string> { { "isExchangeOaidDecrypt", "1" } });
            // Row 0 takes the platform receiver of 9900: the mobile is "13900000" + "9900" =
            // "139000009900" and the address is "补寄路".
            Assert.Equal(new[] { "补寄", "139000009900", "补寄路" }, new[] { "ReceiverName", "ReceiverMobile", "ReceiverAddress" }.Select(f => retailOrderData.Rows[0][f].ToString()).ToArray());
            foreach (DataRow dr in retailOrderData.Rows.Cast<DataRow>().Skip(1))
            {
                AssertPlain(dr);
            }
        }

        [Fact]
        public void Decrypt_SingleField_FillsOnlyEmptyCellsOfThatField_UpToTakeNum()
        {
            TestDb.Fresh();
            Shop("T1", "tk");
            DataTable retailOrderData = Seed("T1", "501", "502", "503");
            retailOrderData.Rows[1]["ReceiverName"] = "已填";
            // With field ReceiverName and take count 1, only the first empty cell (501) is filled.
            // 502 already holds '已填' and 503 is beyond the count; other fields stay empty.
            TaoBaoSafeController.DecryptDataTableReceiverInfo(retailOrderData, "ReceiverName", 1);
            Assert.Equal(new[] { PlainValue(0, "501"), "已填", "" }, ColumnValues(retailOrderData, "ReceiverName"));
            Assert.Equal("", retailOrderData.Rows[0]["ReceiverMobile"]);

            // The same selection comes through options: all three empty mobiles fit within takeNum
            // 5, while phones remain untouched.
            TaoBaoSafeController.FinalDecryptDataTableReceiverInfo(retailOrderData, new Dictionary<string, string> { { "fieldName", "ReceiverMobile" }, { "takeNum", "5" } });
            Assert.Equal(new[] { PlainValue(1, "501"), PlainValue(1, "502"), PlainValue(1, "503") }, ColumnValues(retailOrderData, "ReceiverMobile"));
            Assert.Equal("", retailOrderData.Rows[0]["ReceiverPhone"]);
        }

        [Fact]
        public void SessionKey_1OrMissing_80DaysToDecrypt_OneDayLeftToEncryptOrIndex()
        {
            TestDb.Fresh();
            foreach (string shopNo in new[] { "1", "2", "3", "4" })
            {
                // Shop K1 gets the session key "1" and the others get "k" plus the number. Keys
                // are changed only after seeding, because Store needs a real key.
                Shop("K" + shopNo, shopNo == "1" ? "1" : "k" + shopNo);
            }
            DataTable retailOrderData = Seed("K1", "601");
            foreach (string shopNo in new[] { "2", "3", "4" })
            {
                retailOrderData.Merge(Seed("K" + shopNo, "60" + shopNo));
            }
            TestDb.Execute("UPDATE KS2_Customer SET SessionKey=NULL WHERE KSCustomer_ID='K2'");
            TestDb.Execute("UPDATE KS2_Customer SET SessionKeyOverdue=@p0 WHERE KSCustomer_ID='K3'", DateFromNow(-79));
            TestDb.Execute("UPDATE KS2_Customer SET SessionKeyOverdue=@p0 WHERE KSCustomer_ID='K4'", DateFromNow(-81));
            TaoBaoSafeController.DecryptDataTableReceiverInfo(retailOrderData);
            // K1's key "1", K2's NULL key and K4's key, overdue 81 days, give no plaintext. Only
            // K3's, overdue 79 days, decrypts.
            Assert.Equal(new[] { "", "", PlainValue(0, "603"), "" }, ColumnValues(retailOrderData, "ReceiverName"));

            // K5's key expires in half a day, which the test expects to block both encryption and
            // index calculation.
            Shop("K5", "k5", 0.5);
            Shop("K6", "k6");
            DataTable encryptDt = TaoBaoSafeController.EncryptReceiverInfo(Make("K5", "605"));
            Assert.Equal(PlainValue(0, "605"), encryptDt.Rows[0]["ReceiverName"]);
            Assert.Equal("", encryptDt.Rows[0]["ReceiverNameEncrypt"].ToString());
            orderSensitiveInfo queryInfo = new orderSensitiveInfo { ReceiverName = "张三" };
            // The first row value fills the leading RetailOrderID column, and "K5" fills
            // KSCustomer_ID.
            DataTable dtKSCust = TestDb.Orders(new[] { "KSCustomer_ID" }, new object[] { "x", "K5" });
            Assert.Null(TaoBaoSafeController.CalculateStringIndex("", queryInfo, dtKSCust).ReceiverName);
            dtKSCust.Rows.Add("y", "K6");
            // Once K6, with 30 days left, is in the table, the index equals the one computed
            // directly with K6's key "k6".
            Assert.Equal(TaoBaoSafeController.CalculateStringIndex("k6", queryInfo).ReceiverName, TaoBaoSafeController.CalculateStringIndex("", queryInfo, dtKSCust).ReceiverName);
        }

        [Fact]
        public void Decrypt_SplitMergedExchangeAndLocalOrders_AskThePlatformByTheRealOrderNumber()
        {
            TestDb.Fresh();
            Shop("T1", "tk");
            DataTable retailOrderData = Blank(Make("T1", "71", "72", "73", "74", "75", "76"));
            // Only the second number in each pair (100, 1000, 3000) and 4000 among the merged
            // children have platform orders. Each expected name therefore shows which number was
            // asked.
            UpdateOrder("R71", "EOrderID='98,100'");
            UpdateOrder("R72", "OrderType=1, OldEOrderID='200,1000'");
            InsertOrder("P73", "T1", "x", "OldEOrderID='300,3000'");
            // R73's old number is read from the split source P73.
            UpdateOrder("R73", "OrderType=1, IsSplit=1, SplitRetailOrderID='P73'");
            InsertOrder("C74a", "T1", "y", "MergeRetailOrderID='R74', OldEOrderID='4000'");
            InsertOrder("C74b", "T1", "z", "MergeRetailOrderID='R74', OldEOrderID='399'");
            // R74's old numbers come from its merged children C74a and C74b.
            UpdateOrder("R74", "OrderType=1, IsMerge=1");
            UpdateOrder("R75", "EOrderID='O75'");
            // R75's EOrderID matches the local exchange order X75, whose old number 5000 is used.
            InsertOrder("X75", "T1", "O75", "OrderType=1, OldEOrderID='5000'");
            UpdateOrder("R76", "EOrderID='O76'");
            InsertOrder("X76", "T1", "O76", "OldEOrderID='6000'"); // a local id whose row is no exchange order
            foreach (string orderNo in new[] { "100", "1000", "3000", "4000", "5000", "6000" })
            {
                Platform(orderNo, "g" + orderNo, "真" + orderNo);
            }

            // This is a single default call with no options.
            TaoBaoSafeController.DecryptDataTableReceiverInfo(retailOrderData);
            Assert.Equal(new[] { "真100", "真1000", "真3000", "真4000", "真5000", "真6000" }, ColumnValues(retailOrderData, "ReceiverName"));
        }

        [Fact]
        public void Decrypt_MoreOrdersThanOneBatchOf20_AllComeBack()
        {
            TestDb.Fresh();
            Shop("T1", "tk");
            // 45 orders span batches of 20, 20 and 5, so the final partial batch is covered too.
            DataTable retailOrderData = Seed("T1", Enumerable.Range(800, 45).Select(i => i.ToString()).ToArray());
            DataTable finalData = retailOrderData.Copy();
            TaoBaoSafeController.DecryptDataTableReceiverInfo(retailOrderData); // OAID path, then plain decrypt
            TaoBaoSafeController.FinalDecryptDataTableReceiverInfo(finalData, new Dictionary<string, string>()); // plain decrypt only
            foreach (DataRow dr in retailOrderData.Rows.Cast<DataRow>().Concat(finalData.Rows.Cast<DataRow>()))
            {
                AssertPlain(dr);
            }
        }

        [Fact]
        public void Decrypt_LeavesRows_WithoutTaobaoRows_ShopId_EmptyCells_OrPlatformAnswer()
        {
            TestDb.Fresh();
            Shop("T1", "tk");
            Shop("B1", "bk");
            DataTable retailOrderData = Seed("T1", "901");
            DataTable blankShopData = Seed("B1", "902");
            // Both the shop and its stored order are moved to a blank id, while the caller table
            // still says B1.
            TestDb.Execute("UPDATE KS2_Customer SET KSCustomer_ID=' ' WHERE KSCustomer_ID='B1'");
            UpdateOrder("R902", "KSCustomer_ID=' '");
            InsertOrder("R903", "T1", "903", "OAID='gone', ReceiverName='原名'");

            retailOrderData.Columns.Add("PlatformID");
            // A PlatformID other than 1 means there is no row of platform 1, so nothing is
            // decrypted.
            retailOrderData.Rows[0]["PlatformID"] = "2";
            TaoBaoSafeController.DecryptDataTableReceiverInfo(retailOrderData);
            Assert.Equal("", retailOrderData.Rows[0]["ReceiverName"]); // no row of platform 1
            retailOrderData.Rows[0]["PlatformID"] = "1";
            retailOrderData.Rows[0]["ReceiverName"] = "x";
            // With ReceiverName set to "x" there is no empty cell of that field. A null take count
            // therefore decrypts nothing, and the mobile stays empty.
            TaoBaoSafeController.DecryptDataTableReceiverInfo(retailOrderData, "ReceiverName", null);
            Assert.Equal("", retailOrderData.Rows[0]["ReceiverMobile"]); // no empty cell of the field
            // A table with no rows comes back empty.
            Assert.Empty(TaoBaoSafeController.DecryptReceiverInfo(Make("T1")).Rows);

            TaoBaoSafeController.DecryptDataTableReceiverInfo(blankShopData);
            Assert.Equal("", blankShopData.Rows[0]["ReceiverName"].ToString()); // blank shop id
            // This table holds only RetailOrderID and ReceiverName. R903's OAID 'gone' has no
            // platform order, so its stored name '原名' is expected.
            DataTable goneOrder = TestDb.Orders(new[] { "ReceiverName" }, new object[] { "R903", "" });
            TaoBaoSafeController.DecryptDataTableReceiverInfo(goneOrder);
            Assert.Equal("原名", goneOrder.Rows[0]["ReceiverName"]); // the platform holds no such OAID or order
        }

        [Fact]
        public void CalculateStringIndex_EqualsTheStoredIndex_AndIsEncryptDataKnowsTheShapes()
        {
            TestDb.Fresh();
            Shop("T1", "tk");
            DataTable encryptDt = TaoBaoSafeController.EncryptReceiverInfo(Make("T1", "111"));
            DataRow dr = encryptDt.Rows[0];
            orderSensitiveInfo queryInfo = new orderSensitiveInfo { ReceiverName = PlainValue(0, "111"), ReceiverMobile = PlainValue(1, "111"), ReceiverPhone = PlainValue(2, "111") };
            // The index from the key "tk" and the index from the encrypted table with an empty key
            // must both equal the stored StringIndex columns.
            foreach (orderSensitiveInfo stringIndex in new[] { TaoBaoSafeController.CalculateStringIndex("tk", queryInfo), TaoBaoSafeController.CalculateStringIndex("", queryInfo, false, encryptDt) })
            {
                Assert.Equal(new[] { dr["ReceiverNameStringIndex"], dr["ReceiverMobileStringIndex"], dr["ReceiverPhoneStringIndex"] }, new object[] { stringIndex.ReceiverName, stringIndex.ReceiverMobile, stringIndex.ReceiverPhone });
            }
            string nameEncrypt = dr["ReceiverNameEncrypt"].ToString();
            string mobileEncrypt = dr["ReceiverMobileEncrypt"].ToString();
            Assert.True(TaoBaoSafeController.isEncryptData(nameEncrypt));
            Assert.True(TaoBaoSafeController.isEncryptData(mobileEncrypt, "phone"));
            // Mobile ciphertext passes only with the "phone" shape, and plain text passes no
            // check.
            Assert.False(TaoBaoSafeController.isEncryptData(mobileEncrypt));
            Assert.False(TaoBaoSafeController.isEncryptData(PlainValue(0, "111")));
        }

        [Fact]
        public void CentralCalculateStringIndex_FindsTheShopsOrdersByReceiver()
        {
            TestDb.Fresh();
            Shop("O1", "ok", isOMSEncryption: 1);
            // Shop O1 uses KS2_AccessThridPartType 1, and three platform orders share one mobile,
            // two of them under O1.
            TestDb.Execute("INSERT INTO KS2_Options (KSCustomer_ID,[Key],[Data]) VALUES ('O1','KS2_AccessThridPartType','1')");
            foreach (string[] order in new[] { new[] { "121", "O1", "张三" }, new[] { "122", "O1", "李四" }, new[] { "123", "O2", "张三" } })
            {
                PlatformOrderStore.Add(new PlatformOrder { PlatformID = 1, OrderNo = order[0], KSCustomerID = order[1], ReceiverName = order[2], ReceiverMobile = "13500000000" });
            }
            // Searching by mobile returns only O1's orders, 121 and 122. Adding the name 张三
            // narrows the result to 121.
            Assert.Equal(new[] { "121", "122" }, TaoBaoSafeController.CentralCalculateStringIndex("O1", new orderSensitiveInfo { ReceiverMobile = "13500000000" }));
            Assert.Equal(new[] { "121" }, TaoBaoSafeController.CentralCalculateStringIndex("O1", new orderSensitiveInfo { ReceiverMobile = "13500000000", ReceiverName = "张三" }));
        }
    }
}
