/*
 * Supplies the default SqlDatabase from the KINGSHOP_DB connection string and runs SQL either on a
 * caller's database, connection and optional transaction or on a connection it opens itself.
 * Query, Scalar and NonQuery all pass through Run, which picks the connection. They then go
 * through NewCommand, which adds parameters typed by DbTypeOf, and Execute, which binds the
 * connection and chooses the transaction overload. DataTableToSqlTmpTable and QueryByKeys pass the
 * same database, connection and transaction to every statement, so the temporary table is created,
 * read and dropped through one connection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 数据库服务：默认数据库、临时表，以及在调用方连接/事务（或自建连接）上执行 SQL
    /// </summary>
    public static class DatabaseService
    {
        /// <summary>
        /// 默认连接字符串：环境变量 KINGSHOP_DB，未设置时为 "Data Source=kingshop.db"
        /// </summary>
        public static string ConnectionString
        {
            get
            {
                string value = Environment.GetEnvironmentVariable("KINGSHOP_DB");
                // Blank or whitespace values count as unset; the variable is read on each call, so
                // changing it affects the next NewDatabase.
                return string.IsNullOrWhiteSpace(value) ? "Data Source=kingshop.db" : value;
            }
        }

        /// <summary>
        /// 默认数据库
        /// </summary>
        public static Database NewDatabase()
        {
            return new SqlDatabase(ConnectionString);
        }

        /// <summary>
        /// 在已打开的连接上建临时表（列同 table，NVARCHAR(100)），逐行参数化插入，返回表名（不带方括号）
        /// </summary>
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DataTable table)
        {
            return DataTableToSqlTmpTable(db, conn, null, table);
        }

        /// <summary>
        /// 同上，在调用方的事务内（trans 可为 null）
        /// </summary>
        internal static string DataTableToSqlTmpTable(Database db, DbConnection conn, DbTransaction trans, DataTable table)
        {
            // The N format gives 32 hex digits without dashes, so each call gets its own name; the
            // # prefix makes it a SQL Server local temporary table.
            string tableName = "#tmp_" + Guid.NewGuid().ToString("N");
            List<string> columns = new List<string>();
            List<string> values = new List<string>();
            foreach (DataColumn column in table.Columns)
            {
                columns.Add("[" + column.ColumnName + "]");
                // Parameter names are positional (@c0, @c1, ...), so column i is always bound
                // through Parameters[i] below.
                values.Add("@c" + values.Count);
            }

            // Every column is NVARCHAR(100) whatever the DataColumn type is; values are converted
            // to text before insertion.
            List<string> definitions = columns.ConvertAll(c => c + " NVARCHAR(100)");
            NonQuery(db, conn, trans, "CREATE TABLE [" + tableName + "](" + string.Join(",", definitions) + ")", null);

            // One command serves all rows: the parameters are created once and only their values
            // change per row.
            using (DbCommand cmd = db.GetSqlStringCommand("INSERT INTO [" + tableName + "](" + string.Join(",", columns) + ") VALUES (" + string.Join(",", values) + ")"))
            {
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    db.AddInParameter(cmd, "c" + i, DbType.String, null);
                }
                foreach (DataRow row in table.Rows)
                {
                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        object value = row[i];
                        // Example: a decimal 1.5 is sent as "1.5" under any current culture, and
                        // null or DBNull are sent as SQL NULL.
                        cmd.Parameters[i].Value = value == null || value is DBNull ? (object)DBNull.Value : Convert.ToString(value, CultureInfo.InvariantCulture);
                    }
                    // Each row is a separate INSERT on conn, inside trans when one is given.
                    Execute(db, cmd, conn, trans, (d, c) => d.ExecuteNonQuery(c), (d, c, t) => d.ExecuteNonQuery(c, t));
                }
            }
            // The name is returned without brackets; callers wrap it in [ ], as QueryByKeys's
            // formats do.
            return tableName;
        }

        /// <summary>
        /// 在调用方的连接与事务上执行 work；db 或 conn 为空时在默认数据库的新连接上执行
        /// </summary>
        internal static T Run<T>(Database db, DbConnection conn, DbTransaction trans, Func<Database, DbConnection, DbTransaction, T> work)
        {
            // Both db and conn are needed to use the caller's connection; if either is null, trans
            // is ignored as well.
            if (db != null && conn != null)
                return work(db, conn, trans);

            Database ownDb = NewDatabase();
            // The own connection is disposed as soon as work returns, so results must not need it
            // open; a DataSet, a scalar and a row count do not.
            using (DbConnection ownConn = ownDb.CreateConnection())
            {
                ownConn.Open();
                return work(ownDb, ownConn, null);
            }
        }

        /// <summary>
        /// 查询，返回 DataSet（parameters：不带 @ 的参数名 → 值）
        /// </summary>
        internal static DataSet Query(Database db, DbConnection conn, DbTransaction trans, string sql, IDictionary parameters)
        {
            return Run(db, conn, trans, (d, c, t) =>
            {
                using (DbCommand cmd = NewCommand(d, sql, parameters))
                {
                    return Execute(d, cmd, c, t, (d2, c2) => d2.ExecuteDataSet(c2), (d2, c2, t2) => d2.ExecuteDataSet(c2, t2));
                }
            });
        }

        /// <summary>
        /// 第一行第一列，无行或 DBNull 时为 null
        /// </summary>
        internal static object Scalar(Database db, DbConnection conn, DbTransaction trans, string sql, IDictionary parameters)
        {
            return Run(db, conn, trans, (d, c, t) =>
            {
                using (DbCommand cmd = NewCommand(d, sql, parameters))
                {
                    object value = Execute(d, cmd, c, t, (d2, c2) => d2.ExecuteScalar(c2), (d2, c2, t2) => d2.ExecuteScalar(c2, t2));
                    // ExecuteScalar already gives null when there are no rows; a NULL in the first
                    // cell arrives as DBNull and is also turned into null here.
                    return value is DBNull ? null : value;
                }
            });
        }

        /// <summary>
        /// 执行非查询语句，返回影响行数
        /// </summary>
        internal static int NonQuery(Database db, DbConnection conn, DbTransaction trans, string sql, IDictionary parameters)
        {
            return Run(db, conn, trans, (d, c, t) =>
            {
                using (DbCommand cmd = NewCommand(d, sql, parameters))
                {
                    return Execute(d, cmd, c, t, (d2, c2) => d2.ExecuteNonQuery(c2), (d2, c2, t2) => d2.ExecuteNonQuery(c2, t2));
                }
            });
        }

        /// <summary>
        /// 把 keys 放进临时表后依次执行 sqlFormats（其中 {0} 为临时表名，写在 [ ] 内），
        /// 每条语句的结果表按顺序放进返回的 DataSet，最后删除临时表
        /// </summary>
        internal static DataSet QueryByKeys(Database db, DbConnection conn, DbTransaction trans, DataTable keys, IDictionary parameters, params string[] sqlFormats)
        {
            return Run(db, conn, trans, (d, c, t) =>
            {
                // The temporary table is filled before any statement runs and uses the same d, c
                // and t as those statements.
                string tmpTableName = DataTableToSqlTmpTable(d, c, t, keys);
                DataSet result = new DataSet();
                foreach (string sqlFormat in sqlFormats)
                {
                    // Only the first result table of each statement is kept.
                    DataTable table = Query(d, c, t, string.Format(sqlFormat, tmpTableName), parameters).Tables[0];
                    // A DataTable can belong to only one DataSet, so it is removed from Query's
                    // DataSet before being added to result.
                    table.DataSet.Tables.Remove(table);
                    // Names follow DataSet's default pattern: three statements give Table, Table1
                    // and Table2.
                    table.TableName = "Table" + (result.Tables.Count == 0 ? "" : result.Tables.Count.ToString(CultureInfo.InvariantCulture));
                    result.Tables.Add(table);
                }
                // The drop runs only after every statement has been read.
                NonQuery(d, c, t, "DROP TABLE [" + tmpTableName + "]", null);
                return result;
            });
        }

        /// <summary>
        /// 命令与参数（参数类型按值的类型）
        /// </summary>
        private static DbCommand NewCommand(Database db, string sql, IDictionary parameters)
        {
            DbCommand cmd = db.GetSqlStringCommand(sql);
            if (parameters != null)
            {
                foreach (DictionaryEntry item in parameters)
                {
                    // The key becomes the parameter name, and the value's runtime type picks the
                    // DbType.
                    db.AddInParameter(cmd, Convert.ToString(item.Key, CultureInfo.InvariantCulture), DbTypeOf(item.Value), item.Value);
                }
            }
            return cmd;
        }

        /// <summary>
        /// 有事务时在事务上执行，否则在 conn 上执行
        /// </summary>
        private static T Execute<T>(Database db, DbCommand cmd, DbConnection conn, DbTransaction trans, Func<Database, DbCommand, T> withoutTrans, Func<Database, DbCommand, DbTransaction, T> withTrans)
        {
            cmd.Connection = conn;
            // The transaction overload is chosen only when trans is non-null; otherwise the
            // command runs with conn attached.
            return trans == null ? withoutTrans(db, cmd) : withTrans(db, cmd, trans);
        }

        private static DbType DbTypeOf(object value)
        {
            // Only these seven types get their own DbType; null and anything else, such as float
            // or Guid, fall to String.
            switch (value)
            {
                case int _: return DbType.Int32;
                case long _: return DbType.Int64;
                case short _: return DbType.Int16;
                case bool _: return DbType.Boolean;
                case DateTime _: return DbType.DateTime;
                case decimal _: return DbType.Decimal;
                case double _: return DbType.Double;
                default: return DbType.String;
            }
        }
    }
}
