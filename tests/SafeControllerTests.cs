/*
 * Tests SafeController for platform 2 shops and for platform 43 shops, whose stored credentials
 * are AES-encoded. Shop and Order write customer and order rows whose four receiver columns hold
 * PlatformCiphertext values: an index and a sealed body joined by '|'. PlainValue therefore gives
 * the expected plain value of every field of every order. Platform registers orders in
 * PlatformOrderStore, and their values appear in the results when a row has an OAID, a
 * 70-character mobile or only a string index. Further tests cover the index filter, the
 * encrypted-order lookup by JSON and mobile encryption for platform 43 shops.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Jd.ACES;
using PlatformStubs;
using Torvoza.Core;
using Torvoza.Kingshop.Commons;
using Xunit;

namespace Torvoza.Kingshop.SafeController.Tests
{
    /// <summary>JD (2) / Douyin (43): SafeController.</summary>
    public class SafeControllerTests
    {
        private static readonly string[] ReceiverFields = { "ReceiverName", "ReceiverMobile", "ReceiverPhone", "ReceiverAddress" };

        /// <summary>
        /// Returns the known plain value of a field (0 name, 1 mobile, 2 phone, 3 address) for an
        /// order; for example, field 1 of R1 is "1380000R1".
        /// </summary>
        private static string PlainValue(int field, string retailOrderID)
        {
            string[] values = { "张" + retailOrderID, "1380000" + retailOrderID, "010-" + retailOrderID, "北京市" + retailOrderID + "号" };
            return values[field];
        }

        /// <summary>JD ciphertext of the platform under the shop's session key.</summary>
        private static string PlatformCiphertext(string sessionKey, string plain)
        {
            // The index is computed without the session key and the body is sealed under it, so
            // only the body depends on the shop.
            return PlatformCipher.Index("jd", plain) + "|" + PlatformCipher.Seal("jd", sessionKey, plain);
        }

        /// <summary>Douyin credentials as stored: base64 of AES-128-CBC under SetKEY/SetVI.</summary>
        private static string EncodeCredential(string value)
        {
            // EncryptCbc pads with PKCS7 by default. SetKEY must encode to a valid AES key length
            // and SetVI to 16 bytes, or this throws.
            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(GlobalStaticVariable.SetKEY);
                return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(value), Encoding.UTF8.GetBytes(GlobalStaticVariable.SetVI)));
            }
        }

        private static void Shop(string ksCustomerID, int platformID, string sessionKey, int alwaysDecryptMobile = 0)
        {
            // Platform 43 shops get AppKey, AppSecret and SessionKey stored encoded; other shops
            // store them as given.
            bool isDouyin = platformID == 43;
            TestDb.Execute("INSERT INTO KS2_Customer (KSCustomer_ID, PlatformID, AppKey, AppSecret, SessionKey, SellerNo, KS2_JDAlwaysDecryptMobile) VALUES (@p0,@p1,@p2,@p3,@p4,'seller',@p5)",
                ksCustomerID, platformID, isDouyin ? EncodeCredential("ak") : "ak", isDouyin ? EncodeCredential("as") : "as", isDouyin ? EncodeCredential(sessionKey) : sessionKey, alwaysDecryptMobile);
        }

        /// <summary>Order with its four receiver fields stored as ciphertext under sessionKey (none when null), then SET extras.</summary>
        private static void Order(string retailOrderID, string ksCustomerID, string eOrderID, string sessionKey, string set = null, params object[] values)
        {
            // An order starts with only its ids. When a session key is given, all four Encrypt
            // columns get ciphertext of the known plain values.
            TestDb.Execute("INSERT INTO KS2_RetailOrder (RetailOrderID, KSCustomer_ID, EOrderID) VALUES (@p0,@p1,@p2)", retailOrderID, ksCustomerID, eOrderID);
            if (sessionKey != null)
            {
                TestDb.Execute("UPDATE KS2_RetailOrder SET ReceiverNameEncrypt=@p1,ReceiverMobileEncrypt=@p2,ReceiverPhoneEncrypt=@p3,ReceiverAddressEncrypt=@p4 WHERE RetailOrderID=@p0",
                    retailOrderID, PlatformCiphertext(sessionKey, PlainValue(0, retailOrderID)), PlatformCiphertext(sessionKey, PlainValue(1, retailOrderID)),
                    PlatformCiphertext(sessionKey, PlainValue(2, retailOrderID)), PlatformCiphertext(sessionKey, PlainValue(3, retailOrderID)));
            }
            if (set != null)
            {
                // The extra values take @p0 onward and the retail id is appended last, so its
                // parameter number equals values.Length. With one value, the SET uses @p0 and the
                // WHERE uses @p1.
                TestDb.Execute("UPDATE KS2_RetailOrder SET " + set + " WHERE RetailOrderID=@p" + values.Length, values.Append(retailOrderID).ToArray());
            }
        }

        private static DataTable Table(params string[] retailOrderIDs)
        {
            DataTable retailOrderData = TestDb.Orders(ReceiverFields);
            foreach (string retailOrderID in retailOrderIDs)
            {
                // The rows carry only the retail id, so decrypted values must come from the stored
                // order.
                retailOrderData.Rows.Add(retailOrderID, "", "", "", "");
            }
            return retailOrderData;
        }

        private static string FieldValue(DataTable retailOrderData, int row, int field)
        {
            return retailOrderData.Rows[row][ReceiverFields[field]].ToString();
        }

        private static void AssertPlain(DataTable retailOrderData, int row, int fieldCount = 4)
        {
            for (int i = 0; i < fieldCount; i++)
            {
                Assert.Equal(PlainValue(i, retailOrderData.Rows[row]["RetailOrderID"].ToString()), FieldValue(retailOrderData, row, i));
            }
        }

        private static void Platform(string orderNo, string oaid, string name, string mobile, string virtualMobile = null)
        {
            // Platform orders belong to platform 2, and their address is the name plus "路", so the
            // address shows which platform order answered.
            PlatformOrderStore.Add(new PlatformOrder { PlatformID = 2, OrderNo = orderNo, Oaid = oaid, ReceiverName = name, ReceiverMobile = mobile, VirtualMobile = virtualMobile, ReceiverAddress = name + "路" });
        }

        [Fact]
        public void Decrypt_StoredCiphertext_ComesBackPlain_ThroughPlainAndTransactionOverloads()
        {
            TestDb.Fresh();
            Shop("J1", 2, "jdkey");
            Order("R1", "J1", "1", "jdkey");
            Order("R2", "J1", "2", "jdkey");
            DataTable retailOrderData = Table("R1", "R2");
            SafeController.DecryptDataTableReceiverInfo(retailOrderData);
            AssertPlain(retailOrderData, 0);
            AssertPlain(retailOrderData, 1);

            TestDb.InTransaction((db, conn, trans) =>
            {
                Assert.Equal(PlainValue(1, "R1"), SafeController.DecryptReceiverInfo(Table("R1"), db, conn, trans).Rows[0]["ReceiverMobile"]);
                DataTable addressKept = Table("R2");
                addressKept.Rows[0]["ReceiverAddress"] = "原地址";
                // The address is left as the caller set it, while the other three fields are
                // decrypted.
                SafeController.DecryptDataTableReceiverInfo(addressKept, true, db, conn, trans);
                AssertPlain(addressKept, 0, 3);
                Assert.Equal("原地址", FieldValue(addressKept, 0, 3)); // notProcessAddress
            });
        }

        [Fact]
        public void Decrypt_Douyin_DecodesTheStoredCredentialsFirst()
        {
            TestDb.Fresh();
            Shop("D1", 43, "dykey");
            // The ciphertext is sealed under the plain key while the shop row holds the key
            // encoded, so decryption succeeds only if the credentials are decoded first.
            Order("R1", "D1", "1", "dykey");
            DataTable retailOrderData = Table("R1");
            retailOrderData.Columns.Add("PlatformID");
            retailOrderData.Rows[0]["PlatformID"] = "43";
            SafeController.DecryptDataTableReceiverInfo(retailOrderData);
            AssertPlain(retailOrderData, 0);
        }

        [Fact]
        public void Decrypt_OaidRows_AskThePlatformByOaid_WhenTheNewestMobileIsWanted()
        {
            TestDb.Fresh();
            Shop("J1", 2, "k1");
            Shop("J2", 2, "k2", alwaysDecryptMobile: 1);
            // R1 lists 11 first, and only 11 is registered on the platform.
            Order("R1", "J1", "11,12", "k1", "OAID='oa1'");
            Order("R2", "J2", "21", "k2", "OAID='oa2'");
            Platform("11", "oa1", "新一", "13900000001", "13900000001-1111");
            Platform("21", "oa2", "新二", "13900000002");

            DataTable retailOrderData = Table("R1", "R2");
            // With an empty options dictionary, only the shop with KS2_JDAlwaysDecryptMobile set
            // takes the platform's values.
            SafeController.DecryptDataTableReceiverInfo(retailOrderData, new Dictionary<string, object>());
            AssertPlain(retailOrderData, 0); // no flag: the stored ciphertext
            Assert.Equal(new[] { "新二", "13900000002", "新二路" }, new[] { FieldValue(retailOrderData, 1, 0), FieldValue(retailOrderData, 1, 1), FieldValue(retailOrderData, 1, 3) }); // KS2_JDAlwaysDecryptMobile

            DataTable newestMobile = Table("R1");
            // With IsDecryptMobile true, the platform answers for R1, and its mobile is the
            // virtual mobile.
            SafeController.DecryptDataTableReceiverInfo(newestMobile, new Dictionary<string, object> { { "IsDecryptMobile", true } });
            Assert.Equal(new[] { "新一", "13900000001-1111", "新一路" }, new[] { FieldValue(newestMobile, 0, 0), FieldValue(newestMobile, 0, 1), FieldValue(newestMobile, 0, 3) });
        }

        [Fact]
        public void Decrypt_70CharMobile_TakesTheNewestMobileByPlatformOrderNumber_OfSplitAndExchangeOrders()
        {
            TestDb.Fresh();
            Shop("J1", 2, "k");
            // Each order below stores this 70-character value in its mobile ciphertext column.
            string mobile70 = new string('A', 70);
            // N1 is a merged order, answered by its own first number, 1001.
            Order("N1", "J1", "1001,1002", "k", "ReceiverMobileEncrypt=@p0", mobile70);
            // N2 is an exchange order with no other ciphertext, answered by its first old number,
            // 2001.
            Order("N2", "J1", "2009", null, "ReceiverMobileEncrypt=@p0, OrderType=1, OldEOrderID='2001,2002'", mobile70);
            Order("P3", "J1", "3009", null, "OldEOrderID='3001,3002'");
            // N3 is split from P3 and is answered by P3's first old number, 3001.
            Order("N3", "J1", "3009", null, "ReceiverMobileEncrypt=@p0, OrderType=1, IsSplit=1, SplitRetailOrderID='P3'", mobile70);
            Order("P4", "J1", "4009", null);
            // N4 is split from P4, which has no old numbers, so N4's own first number, 4001,
            // answers.
            Order("N4", "J1", "4001,4002", null, "ReceiverMobileEncrypt=@p0, OrderType=1, IsSplit=1, SplitRetailOrderID='P4'", mobile70);
            foreach (string orderNo in new[] { "1001", "2001", "3001", "4001" })
            {
                Platform(orderNo, null, "平台", "1390000" + orderNo);
            }

            DataTable retailOrderData = Table("N1", "N2", "N3", "N4");
            // IsDecryptMobile given as the string "1" also turns the lookup on. Each mobile is
            // "1390000" plus the number; for example, 1001 gives "13900001001".
            SafeController.DecryptDataTableReceiverInfo(retailOrderData, new Dictionary<string, object> { { "IsDecryptMobile", "1" } });
            Assert.Equal(new[] { "13900001001", "13900002001", "13900003001", "13900004001" },
                new[] { FieldValue(retailOrderData, 0, 1), FieldValue(retailOrderData, 1, 1), FieldValue(retailOrderData, 2, 1), FieldValue(retailOrderData, 3, 1) });
            Assert.Equal(PlainValue(0, "N1"), FieldValue(retailOrderData, 0, 0)); // other fields from the stored ciphertext
            Assert.Equal(PlainValue(2, "N1"), FieldValue(retailOrderData, 0, 2));

            DataTable byApi = Table("N2");
            // With IsDecryptByAPI true, the 70-character value is left as it is.
            SafeController.DecryptDataTableReceiverInfo(byApi, new Dictionary<string, object> { { "IsDecryptByAPI", true } });
            Assert.Equal(mobile70, FieldValue(byApi, 0, 1));
        }

        [Fact]
        public void Decrypt_RowsWithOnlyStringIndex_AreAskedByTheirLastPlatformOrderNumber()
        {
            TestDb.Fresh();
            Shop("J1", 2, "k");
            // This order has an index but no ciphertext, and the platform holds only its last
            // number, 5002.
            Order("R1", "J1", "5001,5002", null, "ReceiverNameStringIndex='x'");
            Order("R2", "J1", "5003", null, "ReceiverNameStringIndex='x', ReceiverName='原名'");
            Platform("5002", null, "王五", "13700000000");

            DataTable retailOrderData = Table("R1", "R2");
            SafeController.DecryptDataTableReceiverInfo(retailOrderData);
            Assert.Equal(new[] { "王五", "13700000000", "王五路" }, new[] { FieldValue(retailOrderData, 0, 0), FieldValue(retailOrderData, 0, 1), FieldValue(retailOrderData, 0, 3) });
            Assert.Equal("原名", FieldValue(retailOrderData, 1, 0)); // the platform holds no 5003: empty answer keeps the value
            // The returned row carries the platform number that was asked.
            Assert.Equal("5002", SafeController.DecryptReceiverInfo(Table("R1"), new Dictionary<string, object>()).Rows[0]["EOrderID"]);
        }

        [Fact]
        public void Decrypt_LeavesRows_WithoutJdRows_ShopId_SessionKey_OrOfOtherPlatforms()
        {
            TestDb.Fresh();
            Shop("J1", 2, "k");
            // J0 has an empty session key, the shop with an empty id has a key, and X1 belongs to
            // platform 29.
            Shop("J0", 2, "");
            Shop("", 2, "kb");
            Shop("X1", 29, "k");
            Order("R1", "J1", "1", "k");
            Order("R0", "J0", "2", "k");
            Order("RB", "", "3", "kb");
            Order("RX", "X1", "4", "k");

            DataTable retailOrderData = Table("R1");
            retailOrderData.Columns.Add("PlatformID");
            retailOrderData.Rows[0]["PlatformID"] = "1";
            SafeController.DecryptDataTableReceiverInfo(retailOrderData);
            Assert.Equal("", FieldValue(retailOrderData, 0, 0));
            // An empty table gives an empty result.
            Assert.Equal(0, SafeController.DecryptReceiverInfo(Table()).Rows.Count);

            DataTable skipped = Table("R0", "RB", "RX");
            // The platform 29 row keeps the caller's value, and the rows of J0 and of the blank
            // shop id stay empty.
            skipped.Rows[2]["ReceiverName"] = "拼多多";
            SafeController.DecryptDataTableReceiverInfo(skipped);
            Assert.Equal(new[] { "", "", "拼多多" }, new[] { FieldValue(skipped, 0, 0), FieldValue(skipped, 1, 0), FieldValue(skipped, 2, 0) });
        }

        [Fact]
        public void SetJDEncryptIndexFilter_AddsTheIndexOfEachGivenField_ThatMatchesTheCiphertext()
        {
            TestDb.Fresh();
            DataSet ds = new DataSet();
            DataTable dt = ds.Tables.Add();
            dt.Columns.Add("ID");
            dt.Columns.Add("Data");
            dt.Columns.Add("Flag", typeof(int));
            dt.Rows.Add("ReceiverName", "张三", 1);
            dt.Rows.Add("ReceiverMobile", "13800138000", 1);
            dt.Rows.Add("Keyword", "北京", 1);
            SafeController.SetJDEncryptIndexFilter(ds);
            // Each of the three rows gains a row "<ID>Index" whose Data is the index part of the
            // ciphertext, the text before '|'. The key "any" has no effect because the index takes
            // none.
            Assert.Equal(6, dt.Rows.Count);
            Assert.Equal(PlatformCiphertext("any", "张三").Split('|')[0], dt.Select("ID='ReceiverNameIndex'")[0]["Data"]);
            Assert.Equal(PlatformCiphertext("any", "13800138000").Split('|')[0], dt.Select("ID='ReceiverMobileIndex'")[0]["Data"]);
            Assert.Equal(PlatformCiphertext("any", "北京").Split('|')[0], dt.Select("ID='KeywordIndex'")[0]["Data"]);
            // No phone row was given, so no phone index is added.
            Assert.Empty(dt.Select("ID='ReceiverPhoneIndex'"));
        }

        [Fact]
        public void GetOrderEncryptInfo_Json_ReturnsTheStoredRowsOfThePlatform()
        {
            TestDb.Fresh();
            Shop("J1", 2, "k");
            Shop("X1", 29, "k");
            Order("R1", "J1", "E1", "k");
            Order("R2", "J1", "E2", null, "ReceiverMobileStringIndex='idx'");
            Order("R3", "X1", "E3", "k");
            // R1 is asked twice, R2 has only a string index, and R3 comes from a platform 29 shop.
            ResultDataSet resultDataSet = SafeController.GetOrderEncryptInfo("{\"platformID\":2,\"dtOrderID\":[{\"RetailOrderID\":\"R1\"},{\"RetailOrderID\":\"R1\"},{\"RetailOrderID\":\"R2\"},{\"RetailOrderID\":\"R3\"}]}");
            DataTable dtOrderEncryptInfo = resultDataSet.Result.Tables[0];
            // Two rows come back: the duplicate R1 appears once, and R3, of another platform, is
            // left out.
            Assert.Equal(2, dtOrderEncryptInfo.Rows.Count);
            DataRow dr = dtOrderEncryptInfo.Select("RetailOrderID='R1'")[0];
            // Each row carries the order number, the shop id, its session key and the stored
            // ciphertexts.
            Assert.Equal(new object[] { "E1", "J1", "k", PlatformCiphertext("k", PlainValue(0, "R1")), PlatformCiphertext("k", PlainValue(3, "R1")) },
                new[] { dr["EOrderID"], dr["KSCustomer_ID"], dr["SessionKey"], dr["ReceiverNameEncrypt"], dr["ReceiverAddressEncrypt"] });
            Assert.Equal("2", dr["PlatformID"].ToString());
            Assert.Equal("idx", dtOrderEncryptInfo.Select("RetailOrderID='R2'")[0]["ReceiverMobileStringIndex"]);
        }

        [Fact]
        public void EncryptMobileNum_GivesTheDouyinShopsCiphertext_ThatDecryptTurnsBack()
        {
            TestDb.Fresh();
            Shop("D1", 43, "dy-session-A");
            string[] mobiles = { "13712345678", "13787654321" };
            for (int i = 0; i < mobiles.Length; i++)
            {
                // The plain credentials are passed here, while the shop row holds them encoded.
                string mobileEncrypt = SafeController.EncryptMobileNum(mobiles[i], "ak", "as", "dy-session-A", "seller");
                Assert.True(TDEClient.isEncryptData(mobileEncrypt));
                // The result equals the index and sealed body under the session key.
                Assert.Equal(PlatformCiphertext("dy-session-A", mobiles[i]), mobileEncrypt);
                Order("R" + i, "D1", "E" + i, null, "ReceiverMobileEncrypt=@p0", mobileEncrypt);
            }

            DataTable retailOrderData = Table("R0", "R1");
            retailOrderData.Columns.Add("PlatformID");
            retailOrderData.Rows[0]["PlatformID"] = "43";
            retailOrderData.Rows[1]["PlatformID"] = "43";
            // Both rows are marked platform 43, so decryption uses the shop's decoded credentials
            // and gives back the original mobiles.
            SafeController.DecryptDataTableReceiverInfo(retailOrderData);
            Assert.Equal(mobiles, new[] { FieldValue(retailOrderData, 0, 1), FieldValue(retailOrderData, 1, 1) });
        }
    }
}
