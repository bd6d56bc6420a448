using System;
using System.Data;
using Xunit;

namespace Torvoza.Kingshop.SafeController.Tests
{
    /// <summary>
    /// Shared order fixtures for the tests of the controllers that encrypt through the central safe service
    /// (KuaiShou, XiaoDian, YouZan, YunMall). Order "R"+e carries the plain receiver values <see cref="P"/>(f, e).
    /// </summary>
    internal static class CentralOrders
    {
        /// <summary>The receiver fields, in the order <see cref="P"/> indexes them.</summary>
        public static readonly string[] F = { "ReceiverName", "ReceiverMobile", "ReceiverPhone", "ReceiverAddress" };

        /// <summary>The plain value of field <paramref name="f"/> (index into <see cref="F"/>) for EOrderID <paramref name="e"/>.</summary>
        public static string P(int f, string e) => new[] { "张" + e, "138" + e.PadLeft(8, '0'), "010-" + e, "北京市朝阳路" + e + "号" }[f];

        public static void Shop(string id, int platform, int oms = 0) =>
            TestDb.Exec("INSERT INTO KS2_Customer (KSCustomer_ID, PlatformID, IsOMSEncryption) VALUES (@p0,@p1,@p2)", id, platform, oms);

        /// <summary>Caller table of plain orders "R"+e with PlatformID <paramref name="platform"/> (also stored in KS2_RetailOrder, without receiver fields).</summary>
        public static DataTable Make(string platform, string shop, params string[] eOrderIds)
        {
            DataTable t = TestDb.Orders(new[] { "KSCustomer_ID", "EOrderID", "PlatformID" });
            foreach (string f in F)
            {
                t.Columns.Add(f); t.Columns.Add(f + "Encrypt"); t.Columns.Add(f + "StringIndex");
            }
            foreach (string e in eOrderIds)
            {
                DataRow r = t.Rows.Add("R" + e, shop, e, platform);
                for (int f = 0; f < 4; f++) r[F[f]] = P(f, e);
                TestDb.Exec("INSERT INTO KS2_RetailOrder (RetailOrderID, KSCustomer_ID, EOrderID) VALUES (@p0,@p1,@p2)", "R" + e, shop, e);
            }
            return t;
        }

        /// <summary>Writes the ciphertext columns of <paramref name="enc"/> into KS2_RetailOrder.</summary>
        public static void Store(DataTable enc)
        {
            foreach (DataRow r in enc.Rows)
                TestDb.Exec("UPDATE KS2_RetailOrder SET ReceiverNameEncrypt=@p1,ReceiverMobileEncrypt=@p2,ReceiverPhoneEncrypt=@p3,ReceiverAddressEncrypt=@p4 WHERE RetailOrderID=@p0",
                    r["RetailOrderID"], r["ReceiverNameEncrypt"], r["ReceiverMobileEncrypt"], r["ReceiverPhoneEncrypt"], r["ReceiverAddressEncrypt"]);
        }

        /// <summary><see cref="Make"/>s the orders, stores their ciphertext from the controller's <paramref name="encrypt"/>, and returns the caller table blanked.</summary>
        public static DataTable Seed(string platform, Func<DataTable, DataTable> encrypt, string shop, params string[] eOrderIds)
        {
            DataTable t = Make(platform, shop, eOrderIds);
            Store(encrypt(t));
            return Blank(t);
        }

        /// <summary>A copy of <paramref name="t"/> with the receiver fields emptied.</summary>
        public static DataTable Blank(DataTable t)
        {
            DataTable c = t.Copy();
            foreach (DataRow r in c.Rows) foreach (string f in F) r[f] = "";
            return c;
        }

        /// <summary>Asserts the first <paramref name="fields"/> receiver fields of every row hold the plain values of its order.</summary>
        public static void AssertPlain(DataTable t, int fields = 4)
        {
            foreach (DataRow r in t.Rows)
                for (int f = 0; f < fields; f++)
                    Assert.Equal(P(f, r["RetailOrderID"].ToString().Substring(1)), r[F[f]].ToString());
        }
    }
}
