using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Jd.ACES;
using PlatformStubs;
using Torvoza.Core;
using Torvoza.Kingshop.Commons;
using Xunit;
using J = Torvoza.Kingshop.SafeController.SafeController;

namespace Torvoza.Kingshop.SafeController.Tests
{
    /// <summary>JD (2) / Douyin (43): SafeController.</summary>
    public class SafeControllerTests
    {
        private static readonly string[] F = { "ReceiverName", "ReceiverMobile", "ReceiverPhone", "ReceiverAddress" };

        private static string P(int f, string id) => new[] { "张" + id, "1380000" + id, "010-" + id, "北京市" + id + "号" }[f];

        /// <summary>JD ciphertext of the platform under the shop's session key.</summary>
        private static string C(string key, string plain) => PlatformCipher.Index("jd", plain) + "|" + PlatformCipher.Seal("jd", key, plain);

        /// <summary>Douyin credentials as stored: base64 of AES-128-CBC under SetKEY/SetVI.</summary>
        private static string Enc(string v)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(GlobalStaticVariable.SetKEY);
                return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(v), Encoding.UTF8.GetBytes(GlobalStaticVariable.SetVI)));
            }
        }

        private static void Shop(string id, int platform, string key, int always = 0)
        {
            bool dy = platform == 43;
            TestDb.Execute("INSERT INTO KS2_Customer (KSCustomer_ID, PlatformID, AppKey, AppSecret, SessionKey, SellerNo, KS2_JDAlwaysDecryptMobile) VALUES (@p0,@p1,@p2,@p3,@p4,'seller',@p5)",
                id, platform, dy ? Enc("ak") : "ak", dy ? Enc("as") : "as", dy ? Enc(key) : key, always);
        }

        /// <summary>Order with its four receiver fields stored as ciphertext under key (none when null), then SET extras.</summary>
        private static void Order(string id, string shop, string eOrder, string key, string set = null, params object[] p)
        {
            TestDb.Execute("INSERT INTO KS2_RetailOrder (RetailOrderID, KSCustomer_ID, EOrderID) VALUES (@p0,@p1,@p2)", id, shop, eOrder);
            if (key != null)
                TestDb.Execute("UPDATE KS2_RetailOrder SET ReceiverNameEncrypt=@p1,ReceiverMobileEncrypt=@p2,ReceiverPhoneEncrypt=@p3,ReceiverAddressEncrypt=@p4 WHERE RetailOrderID=@p0",
                    id, C(key, P(0, id)), C(key, P(1, id)), C(key, P(2, id)), C(key, P(3, id)));
            if (set != null)
                TestDb.Execute("UPDATE KS2_RetailOrder SET " + set + " WHERE RetailOrderID='" + id + "'", p);
        }

        private static DataTable Table(params string[] ids)
        {
            DataTable t = TestDb.Orders(F);
            foreach (string id in ids) t.Rows.Add(id, "", "", "", "");
            return t;
        }

        private static string V(DataTable t, int row, int f) => t.Rows[row][F[f]].ToString();

        private static void AssertPlain(DataTable t, int row, int fields = 4)
        {
            for (int f = 0; f < fields; f++) Assert.Equal(P(f, t.Rows[row]["RetailOrderID"].ToString()), V(t, row, f));
        }

        private static void Platform(string no, string oaid, string name, string mobile, string virtualMobile = null) =>
            PlatformOrderStore.Add(new PlatformOrder { PlatformID = 2, OrderNo = no, Oaid = oaid, ReceiverName = name, ReceiverMobile = mobile, VirtualMobile = virtualMobile, ReceiverAddress = name + "路" });

        [Fact]
        public void Decrypt_StoredCiphertext_ComesBackPlain_ThroughPlainAndTransactionOverloads()
        {
            TestDb.Fresh();
            Shop("J1", 2, "jdkey");
            Order("R1", "J1", "1", "jdkey");
            Order("R2", "J1", "2", "jdkey");
            DataTable t = Table("R1", "R2");
            J.DecryptDataTableReceiverInfo(t);
            AssertPlain(t, 0);
            AssertPlain(t, 1);

            TestDb.InTransaction((db, conn, trans) =>
            {
                Assert.Equal(P(1, "R1"), J.DecryptReceiverInfo(Table("R1"), db, conn, trans).Rows[0]["ReceiverMobile"]);
                DataTable t2 = Table("R2");
                t2.Rows[0]["ReceiverAddress"] = "原地址";
                J.DecryptDataTableReceiverInfo(t2, true, db, conn, trans);
                AssertPlain(t2, 0, 3);
                Assert.Equal("原地址", V(t2, 0, 3)); // notProcessAddress
            });
        }

        [Fact]
        public void Decrypt_Douyin_DecodesTheStoredCredentialsFirst()
        {
            TestDb.Fresh();
            Shop("D1", 43, "dykey");
            Order("R1", "D1", "1", "dykey");
            DataTable t = Table("R1");
            t.Columns.Add("PlatformID");
            t.Rows[0]["PlatformID"] = "43";
            J.DecryptDataTableReceiverInfo(t);
            AssertPlain(t, 0);
        }

        [Fact]
        public void Decrypt_OaidRows_AskThePlatformByOaid_WhenTheNewestMobileIsWanted()
        {
            TestDb.Fresh();
            Shop("J1", 2, "k1");
            Shop("J2", 2, "k2", always: 1);
            Order("R1", "J1", "11,12", "k1", "OAID='oa1'");
            Order("R2", "J2", "21", "k2", "OAID='oa2'");
            Platform("11", "oa1", "新一", "13900000001", "13900000001-1111");
            Platform("21", "oa2", "新二", "13900000002");

            DataTable t = Table("R1", "R2");
            J.DecryptDataTableReceiverInfo(t, new Dictionary<string, object>());
            AssertPlain(t, 0); // no flag: the stored ciphertext
            Assert.Equal(new[] { "新二", "13900000002", "新二路" }, new[] { V(t, 1, 0), V(t, 1, 1), V(t, 1, 3) }); // KS2_JDAlwaysDecryptMobile

            DataTable t2 = Table("R1");
            J.DecryptDataTableReceiverInfo(t2, new Dictionary<string, object> { { "IsDecryptMobile", true } });
            Assert.Equal(new[] { "新一", "13900000001-1111", "新一路" }, new[] { V(t2, 0, 0), V(t2, 0, 1), V(t2, 0, 3) });
        }

        [Fact]
        public void Decrypt_70CharMobile_TakesTheNewestMobileByPlatformOrderNumber_OfSplitAndExchangeOrders()
        {
            TestDb.Fresh();
            Shop("J1", 2, "k");
            string m70 = new string('A', 70);
            Order("N1", "J1", "1001,1002", "k", "ReceiverMobileEncrypt=@p0", m70);
            Order("N2", "J1", "2009", null, "ReceiverMobileEncrypt=@p0, OrderType=1, OldEOrderID='2001,2002'", m70);
            Order("P3", "J1", "3009", null, "OldEOrderID='3001,3002'");
            Order("N3", "J1", "3009", null, "ReceiverMobileEncrypt=@p0, OrderType=1, IsSplit=1, SplitRetailOrderID='P3'", m70);
            Order("P4", "J1", "4009", null);
            Order("N4", "J1", "4001,4002", null, "ReceiverMobileEncrypt=@p0, OrderType=1, IsSplit=1, SplitRetailOrderID='P4'", m70);
            foreach (string no in new[] { "1001", "2001", "3001", "4001" }) Platform(no, null, "平台", "1390000" + no);

            DataTable t = Table("N1", "N2", "N3", "N4");
            J.DecryptDataTableReceiverInfo(t, new Dictionary<string, object> { { "IsDecryptMobile", "1" } });
            Assert.Equal(new[] { "13900001001", "13900002001", "13900003001", "13900004001" }, new[] { V(t, 0, 1), V(t, 1, 1), V(t, 2, 1), V(t, 3, 1) });
            Assert.Equal(P(0, "N1"), V(t, 0, 0)); // other fields from the stored ciphertext
            Assert.Equal(P(2, "N1"), V(t, 0, 2));

            DataTable t2 = Table("N2");
            J.DecryptDataTableReceiverInfo(t2, new Dictionary<string, object> { { "IsDecryptByAPI", true } });
            Assert.Equal(m70, V(t2, 0, 1));
        }

        [Fact]
        public void Decrypt_RowsWithOnlyStringIndex_AreAskedByTheirLastPlatformOrderNumber()
        {
            TestDb.Fresh();
            Shop("J1", 2, "k");
            Order("R1", "J1", "5001,5002", null, "ReceiverNameStringIndex='x'");
            Order("R2", "J1", "5003", null, "ReceiverNameStringIndex='x', ReceiverName='原名'");
            Platform("5002", null, "王五", "13700000000");

            DataTable t = Table("R1", "R2");
            J.DecryptDataTableReceiverInfo(t);
            Assert.Equal(new[] { "王五", "13700000000", "王五路" }, new[] { V(t, 0, 0), V(t, 0, 1), V(t, 0, 3) });
            Assert.Equal("原名", V(t, 1, 0)); // the platform holds no 5003: empty answer keeps the value
            Assert.Equal("5002", J.DecryptReceiverInfo(Table("R1"), new Dictionary<string, object>()).Rows[0]["EOrderID"]);
        }

        [Fact]
        public void Decrypt_LeavesRows_WithoutJdRows_ShopId_SessionKey_OrOfOtherPlatforms()
        {
            TestDb.Fresh();
            Shop("J1", 2, "k");
            Shop("J0", 2, "");
            Shop("", 2, "kb");
            Shop("X1", 29, "k");
            Order("R1", "J1", "1", "k");
            Order("R0", "J0", "2", "k");
            Order("RB", "", "3", "kb");
            Order("RX", "X1", "4", "k");

            DataTable t = Table("R1");
            t.Columns.Add("PlatformID");
            t.Rows[0]["PlatformID"] = "1";
            J.DecryptDataTableReceiverInfo(t);
            Assert.Equal("", V(t, 0, 0));
            Assert.Equal(0, J.DecryptReceiverInfo(Table()).Rows.Count);

            DataTable t2 = Table("R0", "RB", "RX");
            t2.Rows[2]["ReceiverName"] = "拼多多";
            J.DecryptDataTableReceiverInfo(t2);
            Assert.Equal(new[] { "", "", "拼多多" }, new[] { V(t2, 0, 0), V(t2, 1, 0), V(t2, 2, 0) });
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
            J.SetJDEncryptIndexFilter(ds);
            Assert.Equal(6, dt.Rows.Count);
            Assert.Equal(C("any", "张三").Split('|')[0], dt.Select("ID='ReceiverNameIndex'")[0]["Data"]);
            Assert.Equal(C("any", "13800138000").Split('|')[0], dt.Select("ID='ReceiverMobileIndex'")[0]["Data"]);
            Assert.Equal(C("any", "北京").Split('|')[0], dt.Select("ID='KeywordIndex'")[0]["Data"]);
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
            ResultDataSet rds = J.GetOrderEncryptInfo("{\"platformID\":2,\"dtOrderID\":[{\"RetailOrderID\":\"R1\"},{\"RetailOrderID\":\"R1\"},{\"RetailOrderID\":\"R2\"},{\"RetailOrderID\":\"R3\"}]}");
            DataTable r = rds.Result.Tables[0];
            Assert.Equal(2, r.Rows.Count);
            DataRow r1 = r.Select("RetailOrderID='R1'")[0];
            Assert.Equal(new object[] { "E1", "J1", "k", C("k", P(0, "R1")), C("k", P(3, "R1")) },
                new[] { r1["EOrderID"], r1["KSCustomer_ID"], r1["SessionKey"], r1["ReceiverNameEncrypt"], r1["ReceiverAddressEncrypt"] });
            Assert.Equal("2", r1["PlatformID"].ToString());
            Assert.Equal("idx", r.Select("RetailOrderID='R2'")[0]["ReceiverMobileStringIndex"]);
        }

        [Fact]
        public void EncryptMobileNum_GivesDouyinCiphertextKeyedByTheCredentials()
        {
            TestDb.Fresh();
            string c = J.EncryptMobileNum("13800138000", "ak", "as", "sk", "seller");
            Assert.True(TDEClient.isEncryptData(c));
            Assert.Equal(C("ak|as|sk", "13800138000"), c);
            Assert.NotEqual(C("sk", "13800138000"), c);
        }
    }
}
