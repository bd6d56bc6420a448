/*
 * Tests XiaoDianSafeController, a central safe controller used here with platform 36, through the
 * CentralOrders helpers imported statically: Make, Seed, Shop, Store, Blank, AssertPlain,
 * PlainValue and ReceiverFields. Besides encrypt and decrypt round trips, it checks the report
 * calls the controller sends to the PlatformOrderStore stub. Reports clears
 * PlatformOrderStore.Received after reading, so each call to it sees only the reports sent since
 * the previous call.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using PlatformStubs;
using Torvoza.Kingshop.Api.CentralSafe;
using Xunit;
using static Torvoza.Kingshop.SafeController.Tests.CentralOrders;

namespace Torvoza.Kingshop.SafeController.Tests
{
    public class XiaoDianSafeControllerTests
    {
        private static DataTable Make(string ksCustomerID, params string[] eOrderIDs)
        {
            return CentralOrders.Make("36", ksCustomerID, eOrderIDs);
        }

        private static DataTable Seed(string ksCustomerID, params string[] eOrderIDs)
        {
            // Passes the controller's EncryptReceiverInfo to CentralOrders.Seed as the function
            // that produces the stored ciphers.
            return CentralOrders.Seed("36", XiaoDianSafeController.EncryptReceiverInfo, ksCustomerID, eOrderIDs);
        }

        /// <summary>The EOrderID lists of the XiaoDianOrdeReportList reports received, each checked for shop XD1 and type 5.</summary>
        private static List<List<string>> Reports()
        {
            List<List<string>> reports = new List<List<string>>();
            foreach (var report in PlatformOrderStore.Received.Where(kv => kv.Key == "XiaoDianOrdeReportList"))
            {
                // The stub stores each report as an object; it is unpacked as (shop, EOrderIDs,
                // report type), and the cast throws if the shape differs.
                var (ksCustomerID, eOrderIDs, reportType) = ((string, List<string>, int))report.Value;
                Assert.Equal(("XD1", 5), (ksCustomerID, reportType));
                reports.Add(eOrderIDs);
            }
            PlatformOrderStore.Received.Clear();
            return reports;
        }

        [Fact]
        public void Decrypt_AllOverloads_ReportOnlyRealDecrypts()
        {
            TestDb.Fresh();
            Shop("XD1", 36);
            DataTable retailOrderData = Seed("XD1", "1001", "1002");
            DataTable notRealData = retailOrderData.Copy();
            DataTable sensitiveData = retailOrderData.Copy();
            DataTable noAddressData = retailOrderData.Copy();
            DataTable transData = retailOrderData.Copy();

            XiaoDianSafeController.DecryptDataTableReceiverInfo(retailOrderData);
            AssertPlain(retailOrderData);
            // One plain decrypt sends one report listing both orders.
            Assert.Equal(new[] { new List<string> { "1001", "1002" } }, Reports());
            XiaoDianSafeController.DecryptDataTableReceiverInfo(notRealData, false, false, new Dictionary<string, object> { { "isrealdecrypt", "0" } });
            AssertPlain(notRealData);
            AssertPlain(XiaoDianSafeController.DecryptReceiverInfo(sensitiveData, true));
            // Neither the isrealdecrypt "0" call nor the isSensitive call sends a report, so the
            // list is empty.
            Assert.Empty(Reports());
            TestDb.InTransaction((db, conn, trans) =>
            {
                XiaoDianSafeController.DecryptDataTableReceiverInfo(noAddressData, true, false, db, conn, trans);
                AssertPlain(XiaoDianSafeController.DecryptReceiverInfo(transData, false, null, db, conn, trans));
            });
            // Passing true as the second argument fills three fields and leaves every address "".
            AssertPlain(noAddressData, 3);
            Assert.All(noAddressData.AsEnumerable(), r => Assert.Equal("", r["ReceiverAddress"]));
            // The two calls inside the transaction each send one report.
            Assert.Equal(2, Reports().Count);

            // a receiver changed by hand is decrypted under its RetailOrderID
            DataTable manualData = Seed("XD1", "1003");
            // R1003 is the RetailOrderID of EOrderID 1003 in these helpers: RetailOrderID is "R"
            // followed by the EOrderID.
            TestDb.Execute("UPDATE KS2_RetailOrder SET IsManualUpdateReceiverInfo=1 WHERE RetailOrderID='R1003'");
            XiaoDianSafeController.DecryptDataTableReceiverInfo(manualData);
            AssertPlain(manualData);
        }

        [Fact]
        public void Encrypt_GivesCiphertextAndIndex_ThatDecryptTurnsBack()
        {
            TestDb.Fresh();
            Shop("XD1", 36);
            DataTable retailOrderData = Make("XD1", "1001", "1002");
            retailOrderData.Rows[1]["ReceiverPhone"] = "";

            // The result is a separate table; the input rows keep an empty ReceiverNameEncrypt, as
            // the next assertion checks.
            DataTable encryptDt = XiaoDianSafeController.EncryptReceiverInfo(retailOrderData);

            Assert.All(retailOrderData.AsEnumerable(), r => Assert.Equal("", r["ReceiverNameEncrypt"].ToString()));
            foreach (DataRow dr in encryptDt.Rows)
            {
                foreach (string fieldName in ReceiverFields.Where(f => dr[f].ToString() != ""))
                {
                    string index = PlatformCipher.Index("Central36", dr[fieldName].ToString());
                    // Each cipher has the form #index#sealed#, where the index is computed from
                    // the plain value with the "Central36" key; the index is regex-escaped because
                    // it may contain characters such as "+" or "/".
                    Assert.Matches("^#" + System.Text.RegularExpressions.Regex.Escape(index) + "#" + PlatformCipher.SealedPattern + "#$", dr[fieldName + "Encrypt"].ToString());
                    Assert.Equal(index, dr[fieldName + "StringIndex"]);
                }
            }
            // A field that is empty in the input gets no cipher.
            Assert.Equal("", encryptDt.Rows[1]["ReceiverPhoneEncrypt"].ToString());
            Store(encryptDt);
            DataTable back = Blank(retailOrderData);
            XiaoDianSafeController.DecryptDataTableReceiverInfo(back);
            Assert.Equal(retailOrderData.Rows[0]["ReceiverPhone"], back.Rows[0]["ReceiverPhone"]);
            // Row 1 is checked on name, mobile and address only (field indexes 0, 1 and 3),
            // because its phone was set to "".
            Assert.Equal(new[] { PlainValue(0, "1002"), PlainValue(1, "1002"), PlainValue(3, "1002") }, new[] { 0, 1, 3 }.Select(f => back.Rows[1][ReceiverFields[f]].ToString()));
        }

        [Fact]
        public void CalculateStringIndex_AndGetIndexData_GiveTheStoredIndex()
        {
            TestDb.Fresh();
            Shop("XD1", 36);
            DataRow stored = XiaoDianSafeController.EncryptReceiverInfo(Make("XD1", "1001")).Rows[0];
            orderSensitiveInfo queryInfo = new orderSensitiveInfo { ReceiverName = PlainValue(0, "1001"), ReceiverAddress = PlainValue(3, "1001") };

            // Passing the shop ID "XD1" or "" gives the same index, and it matches the index
            // stored at encryption.
            foreach (orderSensitiveInfo indexInfo in new[] { XiaoDianSafeController.CalculateStringIndex("XD1", queryInfo), XiaoDianSafeController.CalculateStringIndex("", queryInfo) })
            {
                Assert.Equal(stored["ReceiverNameStringIndex"], indexInfo.ReceiverName);
                Assert.Equal(stored["ReceiverAddressStringIndex"], indexInfo.ReceiverAddress);
            }
            Assert.Equal(stored["ReceiverNameStringIndex"], XiaoDianSafeController.GetIndexData(stored["ReceiverNameEncrypt"].ToString()));
            // Worked cases: "$abc$def$" gives "abc", while "##x#", "#abc" and "" each give "".
            Assert.Equal(new[] { "abc", "", "", "" }, new[] { "$abc$def$", "##x#", "#abc", "" }.Select(XiaoDianSafeController.GetIndexData));
        }

        [Fact]
        public void TenPerBatch_11Orders_ReportedAs10And1_AllDecrypted_ExtensionAddedOnce()
        {
            TestDb.Fresh();
            Shop("XD1", 36);
            // Eleven orders, 1001 to 1011, so reporting in tens gives a batch of 10 and a batch of
            // 1.
            string[] eOrderIDs = Enumerable.Range(1001, 11).Select(i => i.ToString()).ToArray();
            DataTable retailOrderData = Make("XD1", eOrderIDs);
            retailOrderData.Rows[0]["ReceiverMobile"] = "13800001001-1234";
            Store(XiaoDianSafeController.EncryptReceiverInfo(retailOrderData));
            retailOrderData = Blank(retailOrderData);
            // Every one of the 11 stored mobiles is a #...# cipher before decryption starts.
            Assert.Equal(11, TestDb.Query("SELECT 1 FROM KS2_RetailOrder WHERE ReceiverMobileEncrypt LIKE '#%#'").Rows.Count);

            XiaoDianSafeController.DecryptDataTableReceiverInfo(retailOrderData);

            // the extension is added once, also for an order of the first batch
            Assert.Equal(PlainValue(0, "1001") + "[1234]", retailOrderData.Rows[0]["ReceiverName"]);
            Assert.Equal(PlainValue(3, "1001") + "[1234]", retailOrderData.Rows[0]["ReceiverAddress"]);
            // Row 0 carries the extension, so it is checked on its own and removed before
            // AssertPlain checks the rest.
            retailOrderData.Rows.RemoveAt(0);
            AssertPlain(retailOrderData);
            Assert.Equal(new[] { eOrderIDs.Take(10).ToList(), eOrderIDs.Skip(10).ToList() }, Reports());
        }

        [Fact]
        public void Decrypt_ParentOrders_CancelledSkipped_ReShipment_Repair_Extension()
        {
            TestDb.Fresh();
            Shop("XD1", 36);
            DataTable parents = Make("XD1", "6001", "6002", "5001", "7000", "7001");
            // The parent 7001 has no address, so row 3 below takes its address from its own order
            // 7001,B instead.
            parents.Rows[4]["ReceiverAddress"] = "";
            Store(XiaoDianSafeController.EncryptReceiverInfo(parents));
            DataTable retailOrderData = Make("XD1", "6001,6002", "S5001", "7001,A", "7001,B", "1888");
            retailOrderData.Rows[4]["ReceiverMobile"] = "13800001888-1234";
            Store(XiaoDianSafeController.EncryptReceiverInfo(retailOrderData));
            retailOrderData = Blank(retailOrderData);
            // Parent 6001 gets OrderStatusID 9, so the merged order "6001,6002" decrypts with
            // 6002's receiver, as the assertions expect.
            TestDb.Execute("UPDATE KS2_RetailOrder SET OrderStatusID=9 WHERE RetailOrderID='R6001'");
            TestDb.Execute("UPDATE KS2_RetailOrder SET OrderType=1, OldEOrderID='5001' WHERE RetailOrderID='RS5001'");
            // Giving R7001 the old number 7000 sends "7001,A" to parent 7000, while "7001,B", with
            // OrderType 2, still takes its name, mobile and phone from 7001.
            TestDb.Execute("UPDATE KS2_RetailOrder SET OldEOrderID='7000' WHERE RetailOrderID='R7001'");
            TestDb.Execute("UPDATE KS2_RetailOrder SET OrderType=2 WHERE RetailOrderID='R7001,B'");
            // Clears the reports sent while the orders were stored, so Reports below sees only
            // this decrypt.
            PlatformOrderStore.Received.Clear();

            XiaoDianSafeController.DecryptDataTableReceiverInfo(retailOrderData);

            for (int i = 0; i < 4; i++)
            {
                Assert.Equal(PlainValue(i, "6002"), retailOrderData.Rows[0][ReceiverFields[i]]);
                Assert.Equal(PlainValue(i, "5001"), retailOrderData.Rows[1][ReceiverFields[i]]);
                Assert.Equal(PlainValue(i, "7000"), retailOrderData.Rows[2][ReceiverFields[i]]);
                Assert.Equal(i < 3 ? PlainValue(i, "7001") : PlainValue(i, "7001,B"), retailOrderData.Rows[3][ReceiverFields[i]]);
            }
            Assert.Equal(PlainValue(0, "1888") + "[1234]", retailOrderData.Rows[4]["ReceiverName"]);
            Assert.Equal(PlainValue(3, "1888") + "[1234]", retailOrderData.Rows[4]["ReceiverAddress"]);
            // A single report lists the number each order was actually decrypted under, not the
            // caller's EOrderID.
            Assert.Equal(new[] { new List<string> { "6002", "5001", "7000", "7001", "1888" } }, Reports());
        }

        [Fact]
        public void Encrypt_KeepsOriginalFlaggedFields_SkipsOmsShops_BlanksSplitChildren()
        {
            TestDb.Fresh();
            Shop("XD1", 36);
            // The third argument marks XD2 differently from XD1; its order 1002 gets no cipher, as
            // the last assertion checks.
            Shop("XD2", 36, 1);
            DataTable retailOrderData = Make("XD1", "1001", "1003");
            retailOrderData.Merge(Make("XD2", "1002"));
            retailOrderData.Columns.Add("IsOriginalReceiverName");
            retailOrderData.Columns.Add("IsOriginalAddress");
            retailOrderData.Rows[0]["IsOriginalReceiverName"] = "1";
            retailOrderData.Rows[0]["IsOriginalAddress"] = "true";
            // Row 1 starts with an old cipher and index; because it is a split child of R1001 both
            // are blanked, not kept.
            retailOrderData.Rows[1]["ReceiverNameEncrypt"] = retailOrderData.Rows[1]["ReceiverNameStringIndex"] = "#old#old#";
            TestDb.Execute("UPDATE KS2_RetailOrder SET SplitRetailOrderID='R1001' WHERE RetailOrderID='R1003'");

            DataTable encryptDt = XiaoDianSafeController.EncryptReceiverInfo(retailOrderData);

            // Order of fields is name, mobile, phone, address: the two fields flagged as original
            // ("1" and "true") are not encrypted, while mobile and phone are.
            Assert.Equal(new[] { false, true, true, false }, ReceiverFields.Select(f => encryptDt.Rows[0][f + "Encrypt"].ToString().StartsWith("#")));
            Assert.All(ReceiverFields, f => Assert.Equal("", encryptDt.Rows[1][f + "Encrypt"].ToString() + encryptDt.Rows[1][f + "StringIndex"]));
            Assert.All(ReceiverFields, f => Assert.Equal("", encryptDt.Rows[2][f + "Encrypt"].ToString()));
        }

        [Fact]
        public void EarlyReturns_OtherPlatform_EmptyTable_NoShop_EmptyAnswer()
        {
            TestDb.Fresh();
            Shop("XD1", 36);
            Shop("KS1", 39);
            DataTable retailOrderData = Seed("XD1", "1001");
            retailOrderData.Rows[0]["PlatformID"] = "39";
            XiaoDianSafeController.DecryptDataTableReceiverInfo(retailOrderData);
            // A row whose PlatformID is 39 is not decrypted, so its name stays "".
            Assert.Equal("", retailOrderData.Rows[0]["ReceiverName"]);

            DataTable empty = Make("XD1");
            XiaoDianSafeController.DecryptDataTableReceiverInfo(empty);
            Assert.Empty(XiaoDianSafeController.EncryptReceiverInfo(empty).Rows);
            // Shop KS1 is on platform 39, so its order gets no cipher.
            Assert.Equal("", XiaoDianSafeController.EncryptReceiverInfo(Make("KS1", "1002")).Rows[0]["ReceiverNameEncrypt"].ToString());

            // The service cannot open the stored value: the stored plain value stays
            TestDb.Execute("UPDATE KS2_RetailOrder SET ReceiverName='张*', ReceiverNameEncrypt='#bad#bad#' WHERE RetailOrderID='R1001'");
            retailOrderData.Rows[0]["PlatformID"] = "36";
            XiaoDianSafeController.DecryptDataTableReceiverInfo(retailOrderData);
            Assert.Equal("张*", retailOrderData.Rows[0]["ReceiverName"]);
            Assert.Equal(PlainValue(1, "1001"), retailOrderData.Rows[0]["ReceiverMobile"]);

            TestDb.Execute("DELETE FROM KS2_Customer WHERE KSCustomer_ID='XD1'");
            // With shop XD1 deleted, no index is computed and ReceiverName comes back null.
            Assert.Null(XiaoDianSafeController.CalculateStringIndex("", new orderSensitiveInfo { ReceiverName = "张三" }).ReceiverName);
        }
    }
}
