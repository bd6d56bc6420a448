using System;
using System.Data;
using Xunit;

namespace Torvoza.Kingshop.SafeController.Tests
{
    /// <summary>
    /// Shared order fixtures for the tests of the controllers that encrypt through the central safe service
    /// (KuaiShou, XiaoDian, YouZan, YunMall). Order "R"+eOrderID carries the plain receiver values <see cref="PlainValue"/>(field, eOrderID).
    /// </summary>
    internal static class CentralOrders
    {
        /// <summary>The receiver fields, in the order <see cref="PlainValue"/> indexes them.</summary>
        public static readonly string[] ReceiverFields = { "ReceiverName", "ReceiverMobile", "ReceiverPhone", "ReceiverAddress" };

        /// <summary>The plain value of receiver field <paramref name="field"/> (index into <see cref="ReceiverFields"/>) for <paramref name="eOrderID"/>.</summary>
        public static string PlainValue(int field, string eOrderID)
        {
            string[] values = { "张" + eOrderID, "138" + eOrderID.PadLeft(8, '0'), "010-" + eOrderID, "北京市朝阳路" + eOrderID + "号" };
            return values[field];
        }

        public static void Shop(string ksCustomerID, int platformID, int isOMSEncryption = 0)
        {
            TestDb.Execute("INSERT INTO KS2_Customer (KSCustomer_ID, PlatformID, IsOMSEncryption) VALUES (@p0,@p1,@p2)", ksCustomerID, platformID, isOMSEncryption);
        }

        /// <summary>Caller table of plain orders "R"+eOrderID with PlatformID <paramref name="platformID"/> (also stored in KS2_RetailOrder, without receiver fields).</summary>
        public static DataTable Make(string platformID, string ksCustomerID, params string[] eOrderIDs)
        {
            DataTable retailOrderData = TestDb.Orders(new[] { "KSCustomer_ID", "EOrderID", "PlatformID" });
            foreach (string fieldName in ReceiverFields)
            {
                retailOrderData.Columns.Add(fieldName);
                retailOrderData.Columns.Add(fieldName + "Encrypt");
                retailOrderData.Columns.Add(fieldName + "StringIndex");
            }
            foreach (string eOrderID in eOrderIDs)
            {
                DataRow dr = retailOrderData.Rows.Add("R" + eOrderID, ksCustomerID, eOrderID, platformID);
                for (int i = 0; i < ReceiverFields.Length; i++)
                {
                    dr[ReceiverFields[i]] = PlainValue(i, eOrderID);
                }
                TestDb.Execute("INSERT INTO KS2_RetailOrder (RetailOrderID, KSCustomer_ID, EOrderID) VALUES (@p0,@p1,@p2)", "R" + eOrderID, ksCustomerID, eOrderID);
            }
            return retailOrderData;
        }

        /// <summary>Writes the ciphertext columns of <paramref name="encryptDt"/> into KS2_RetailOrder.</summary>
        public static void Store(DataTable encryptDt)
        {
            foreach (DataRow dr in encryptDt.Rows)
            {
                TestDb.Execute("UPDATE KS2_RetailOrder SET ReceiverNameEncrypt=@p1,ReceiverMobileEncrypt=@p2,ReceiverPhoneEncrypt=@p3,ReceiverAddressEncrypt=@p4 WHERE RetailOrderID=@p0",
                    dr["RetailOrderID"], dr["ReceiverNameEncrypt"], dr["ReceiverMobileEncrypt"], dr["ReceiverPhoneEncrypt"], dr["ReceiverAddressEncrypt"]);
            }
        }

        /// <summary><see cref="Make"/>s the orders, stores their ciphertext from the controller's <paramref name="encrypt"/>, and returns the caller table blanked.</summary>
        public static DataTable Seed(string platformID, Func<DataTable, DataTable> encrypt, string ksCustomerID, params string[] eOrderIDs)
        {
            DataTable retailOrderData = Make(platformID, ksCustomerID, eOrderIDs);
            Store(encrypt(retailOrderData));
            return Blank(retailOrderData);
        }

        /// <summary>A copy of <paramref name="retailOrderData"/> with the receiver fields emptied.</summary>
        public static DataTable Blank(DataTable retailOrderData)
        {
            DataTable blankData = retailOrderData.Copy();
            foreach (DataRow dr in blankData.Rows)
            {
                foreach (string fieldName in ReceiverFields)
                {
                    dr[fieldName] = "";
                }
            }
            return blankData;
        }

        /// <summary>Asserts the first <paramref name="fieldCount"/> receiver fields of every row hold the plain values of its order.</summary>
        public static void AssertPlain(DataTable retailOrderData, int fieldCount = 4)
        {
            foreach (DataRow dr in retailOrderData.Rows)
            {
                for (int i = 0; i < fieldCount; i++)
                {
                    Assert.Equal(PlainValue(i, dr["RetailOrderID"].ToString().Substring(1)), dr[ReceiverFields[i]].ToString());
                }
            }
        }
    }
}
