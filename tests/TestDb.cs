/*
 * Gives every test its own SQLite database file and helpers to run SQL against it. Fresh must run
 * first in each test. It picks a new file name, keeps it in connectionString and publishes it
 * through KINGSHOP_DB, loads Schema.sql, and empties the stub stores. Execute, Query and Scalar
 * then each open a short-lived connection to that file, while InTransaction goes through
 * DatabaseService instead. Because connectionString and the environment variables are shared by
 * the whole process, the assembly attribute turns off parallel test runs, so one test's Fresh
 * cannot redirect another test's SQL.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.Practices.EnterpriseLibrary.Data;
using PlatformStubs;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Commons;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torvoza.Kingshop.SafeController.Tests
{
    /// <summary>
    /// A fresh database file from src/Schema.sql for each test, pointed at through KINGSHOP_DB,
    /// with the platform-side store and the API log emptied.
    /// </summary>
    public static class TestDb
    {
        /// <summary>
        /// Set only by Fresh; Open uses whatever value it holds, so a test that skips Fresh runs
        /// against the previous test's file.
        /// </summary>
        private static string connectionString;

        public static void Fresh()
        {
            // A Guid formatted with "N" gives 32 hex digits, so each call names a new file and no
            // rows carry over between tests.
            string path = Path.Combine(Path.GetTempPath(), "kingshop-test-" + Guid.NewGuid().ToString("N") + ".db");
            connectionString = "Data Source=" + path;
            Environment.SetEnvironmentVariable("KINGSHOP_DB", connectionString);
            // Unlike the database, the log path is the same for every test.
            Environment.SetEnvironmentVariable("KINGSHOP_LOG", Path.Combine(Path.GetTempPath(), "kingshop-test.log"));
            // Schema.sql is read from the test output directory, so it has to be copied next to
            // the test assembly.
            Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")));
            // The stub stores are static, so platform orders and API logs from an earlier test
            // would otherwise leak into this one.
            PlatformOrderStore.Clear();
            SingleInstanceVariable.ApiLogs.Clear();
        }

        /// <summary>Runs work on a new connection of the library's database, inside a transaction that is then committed.</summary>
        public static void InTransaction(Action<Database, DbConnection, DbTransaction> work)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                using (DbTransaction trans = conn.BeginTransaction())
                {
                    // Commit runs only if work returns normally; if work throws, the using blocks
                    // dispose the transaction without committing.
                    work(db, conn, trans);
                    trans.Commit();
                }
            }
        }

        /// <summary>Runs SQL with the values as @p0, @p1, ...</summary>
        public static void Execute(string sql, params object[] values)
        {
            using (SqliteConnection conn = Open())
            using (SqliteCommand cmd = Command(conn, sql, values))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads every row into memory before the connection is closed, so the returned table stays
        /// usable after the using blocks end.
        /// </summary>
        public static DataTable Query(string sql, params object[] values)
        {
            using (SqliteConnection conn = Open())
            using (SqliteCommand cmd = Command(conn, sql, values))
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                DataTable table = new DataTable();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // Columns are typed object, so each value keeps the type the SQLite reader
                    // gives it (for example long, string or DBNull) instead of being converted.
                    table.Columns.Add(reader.GetName(i), typeof(object));
                }
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    table.Rows.Add(row);
                }
                return table;
            }
        }

        public static object Scalar(string sql, params object[] values)
        {
            using (SqliteConnection conn = Open())
            using (SqliteCommand cmd = Command(conn, sql, values))
            {
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>A caller's order table: RetailOrderID and the given extra columns, all strings.</summary>
        public static DataTable Orders(string[] columns, params object[][] rows)
        {
            // Columns added without a type are string columns, so Rows.Add converts each value to
            // text; each row array must hold the RetailOrderID first and then one value per
            // column, in order.
            DataTable table = new DataTable();
            table.Columns.Add("RetailOrderID");
            foreach (string column in columns)
            {
                table.Columns.Add(column);
            }
            foreach (object[] row in rows)
            {
                table.Rows.Add(row);
            }
            return table;
        }

        private static SqliteConnection Open()
        {
            SqliteConnection conn = new SqliteConnection(connectionString);
            conn.Open();
            return conn;
        }

        private static SqliteCommand Command(SqliteConnection conn, string sql, object[] values)
        {
            SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                // Maps a C# null to DBNull.Value so it is bound as SQL NULL; the index i in the
                // name matches the values array, so values[0] is @p0.
                cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }
            return cmd;
        }
    }
}
