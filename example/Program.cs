/*
 * Runs the receiver-field round trip end to end against a fresh database file. It points
 * KINGSHOP_DB and KINGSHOP_LOG at the temp folder, creates the schema, inserts one shop row and
 * two order rows, and builds an in-memory order table with a plain, an Encrypt and a StringIndex
 * column per receiver field. The Encrypt and StringIndex values returned by
 * KuaiShouSafeController.EncryptReceiverInfo are written to KS2_RetailOrder with the plain column
 * emptied. A copy with blanked plain fields then goes through DecryptDataTableReceiverInfo and
 * HideValue. The exit code is 0 when every decrypted field equals its input and 1 at the first
 * mismatch.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.SafeController;

namespace Example
{
    /// <summary>
    /// What an order system does with the library: encrypt the receiver fields of new KuaiShou (39)
    /// orders, store the ciphertext, decrypt it back for the warehouse and mask it for display.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Each name is the base of the Encrypt and StringIndex column names built from it, and
        /// Print and the masking loop join values in this order.
        /// </summary>
        private static readonly string[] Fields = { "ReceiverName", "ReceiverMobile", "ReceiverPhone", "ReceiverAddress" };

        public static int Main()
        {
            string path = Path.Combine(Path.GetTempPath(), "kingshop-example.db");
            // File.Delete does not throw when the file is absent, so the first run works too;
            // every run starts without the old file before Schema.sql runs.
            File.Delete(path);
            // This must come before NewDatabase, because DatabaseService.ConnectionString reads
            // KINGSHOP_DB on each call and otherwise falls back to kingshop.db.
            Environment.SetEnvironmentVariable("KINGSHOP_DB", "Data Source=" + path);
            // Log.LogFile reads KINGSHOP_LOG at each write, so the log also goes to the temp
            // folder.
            Environment.SetEnvironmentVariable("KINGSHOP_LOG", Path.Combine(Path.GetTempPath(), "kingshop-example.log"));
            Database db = DatabaseService.NewDatabase();
            Execute(db, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")));
            Console.WriteLine("Database: " + path);

            // The shop ID here must match the KSCustomer_ID that AddOrder puts on every order row.
            Execute(db, "INSERT INTO KS2_Customer (KSCustomer_ID, PlatformID, IsOMSEncryption) VALUES (@Shop, 39, 0)", "Shop", "KS-SHOP-1");
            DataTable orders = new DataTable();
            // Columns added without a type are string columns, so every value in this table is
            // text, PlatformID included.
            foreach (string column in new[] { "RetailOrderID", "KSCustomer_ID", "EOrderID", "PlatformID" })
            {
                orders.Columns.Add(column);
            }
            foreach (string field in Fields)
            {
                orders.Columns.Add(field);
                orders.Columns.Add(field + "Encrypt");
                orders.Columns.Add(field + "StringIndex");
            }
            AddOrder(orders, "RO1001", "2400012345678", "张三", "13800138000", "010-88886666", "北京市朝阳区建国路88号");
            // The second order has an empty phone, so the round trip and the masking also cover an
            // empty field.
            AddOrder(orders, "RO1002", "2400012345679", "李四", "13900139000", "", "上海市浦东新区世纪大道100号");
            foreach (DataRow order in orders.Rows)
            {
                Execute(db, "INSERT INTO KS2_RetailOrder (RetailOrderID, KSCustomer_ID, EOrderID) VALUES (@RetailOrderID, @Shop, @EOrderID)",
                    "RetailOrderID", order["RetailOrderID"], "Shop", order["KSCustomer_ID"], "EOrderID", order["EOrderID"]);
            }
            Print("Plain receiver fields", orders, "");

            DataTable encrypted = KuaiShouSafeController.EncryptReceiverInfo(orders);
            Print("Encrypted by KuaiShouSafeController.EncryptReceiverInfo", encrypted, "Encrypt");
            foreach (DataRow order in encrypted.Rows)
            {
                foreach (string field in Fields)
                {
                    // Field names come only from the Fields constant and are concatenated into
                    // column names, while the values go as parameters; emptying the plain column
                    // leaves only ciphertext and index stored.
                    Execute(db, "UPDATE KS2_RetailOrder SET " + field + "Encrypt = @Cipher, " + field + "StringIndex = @Index, " + field + " = '' WHERE RetailOrderID = @RetailOrderID",
                        "Cipher", order[field + "Encrypt"], "Index", order[field + "StringIndex"], "RetailOrderID", order["RetailOrderID"]);
                }
            }
            Console.WriteLine("Stored the ciphertext in KS2_RetailOrder.");

            // Copy keeps every column of orders; blanking the four plain fields means the
            // comparison below can only pass if DecryptDataTableReceiverInfo writes them back.
            DataTable decrypted = orders.Copy();
            foreach (DataRow order in decrypted.Rows)
            {
                foreach (string field in Fields)
                {
                    order[field] = "";
                }
            }
            KuaiShouSafeController.DecryptDataTableReceiverInfo(decrypted);
            Print("Decrypted by KuaiShouSafeController.DecryptDataTableReceiverInfo", decrypted, "");

            Console.WriteLine("Masked by CommonSafeController.HideValue:");
            foreach (DataRow order in decrypted.Rows)
            {
                Console.WriteLine("  " + order["RetailOrderID"] + ": " + string.Join(" | ", Array.ConvertAll(Fields, f => CommonSafeController.HideValue(f, order[f].ToString()))));
            }

            for (int i = 0; i < orders.Rows.Count; i++)
            {
                foreach (string field in Fields)
                {
                    // object.Equals compares the two boxed strings by value; the first differing
                    // field ends the run with exit code 1.
                    if (!Equals(orders.Rows[i][field], decrypted.Rows[i][field]))
                    {
                        Console.WriteLine("MISMATCH in " + field + " of " + orders.Rows[i]["RetailOrderID"]);
                        return 1;
                    }
                }
            }
            Console.WriteLine("Decrypted receiver fields equal the ones put in.");
            return 0;
        }

        private static void AddOrder(DataTable orders, string retailOrderID, string eOrderID, string name, string mobile, string phone, string address)
        {
            DataRow row = orders.NewRow();
            row["RetailOrderID"] = retailOrderID;
            row["KSCustomer_ID"] = "KS-SHOP-1";
            row["EOrderID"] = eOrderID;
            row["PlatformID"] = "39";
            row["ReceiverName"] = name;
            row["ReceiverMobile"] = mobile;
            row["ReceiverPhone"] = phone;
            row["ReceiverAddress"] = address;
            orders.Rows.Add(row);
        }

        /// <summary>Runs SQL with the name/value pairs as parameters.</summary>
        private static void Execute(Database db, string sql, params object[] parameters)
        {
            using (DbCommand cmd = db.GetSqlStringCommand(sql))
            {
                // Parameters are read as name, value pairs: index i is the name and i + 1 the
                // value, so an odd count throws on the last name; every value goes as
                // DbType.String.
                for (int i = 0; i < parameters.Length; i += 2)
                {
                    db.AddInParameter(cmd, (string)parameters[i], DbType.String, parameters[i + 1]);
                }
                db.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// suffix picks the column set: an empty suffix prints the plain fields, "Encrypt" prints
        /// the ciphertext columns.
        /// </summary>
        private static void Print(string title, DataTable orders, string suffix)
        {
            Console.WriteLine(title + ":");
            foreach (DataRow order in orders.Rows)
            {
                Console.WriteLine("  " + order["RetailOrderID"] + ": " + string.Join(" | ", Array.ConvertAll(Fields, f => order[f + suffix].ToString())));
            }
        }
    }
}
