// Stand-in: Enterprise Library's Data Access Application Block (Database) over SQL Server, which
// does not run here. It runs the callers' SQL Server SQL on SQLite (Microsoft.Data.Sqlite) after
// translating the few SQL Server idioms they use; the SQL function the callers use is registered
// on every connection.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    /// <summary>
    /// Database of the data access block: makes connections and commands and runs them on a given
    /// connection or transaction, or on a connection of its own that it opens and closes.
    /// </summary>
    public abstract class Database
    {
        /// <summary>
        /// The SQL Server idioms translated for SQLite (tried at the start of a word, outside quotes).
        /// </summary>
        private static readonly Regex Idiom = new Regex(
            @"\G(?:SELECT\s+TOP\s+(?<top>\d+)\s+|WITH\s*\(\s*NOLOCK\s*\)|(?<isnull>ISNULL\s*\()"
            + @"|DBO\.(?=GetEOrderIDByRetailOrderID\b)|(?<index>CREATE\s+CLUSTERED\s+INDEX\b)"
            + @"|(?<table>CREATE\s+TABLE\s+(?=\[?#))|(?<temp>#[#\w]+))",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        protected Database(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; }

        /// <summary>
        /// New unopened connection with GetEOrderIDByRetailOrderID(RetailOrderID) registered on it.
        /// Not pooled, so that temporary tables and their indexes end with the connection, as on SQL Server.
        /// </summary>
        public virtual DbConnection CreateConnection()
        {
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder(ConnectionString) { Pooling = false };
            SqliteConnection conn = new StandInConnection(builder.ToString());
            conn.CreateFunction<string, string>("GetEOrderIDByRetailOrderID", retailOrderID =>
            {
                // CreateCommand joins the connection's open transaction, if any.
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT EOrderID FROM KS2_RetailOrder WHERE RetailOrderID = @RetailOrderID LIMIT 1";
                    cmd.Parameters.AddWithValue("@RetailOrderID", (object)retailOrderID ?? DBNull.Value);
                    object value = cmd.ExecuteScalar();
                    return value == null || value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            });
            return conn;
        }

        /// <summary>
        /// SQL Server locks rows and tables, SQLite the whole file: a transaction begun on these
        /// connections is deferred and the file is in WAL mode, so a caller's open transaction that
        /// has only read does not block what other connections write meanwhile (as on SQL Server).
        /// </summary>
        private sealed class StandInConnection : SqliteConnection
        {
            public StandInConnection(string connectionString)
                : base(connectionString)
            {
            }

            public override void Open()
            {
                base.Open();
                using (SqliteCommand cmd = CreateCommand())
                {
                    cmd.CommandText = "PRAGMA journal_mode=WAL";
                    cmd.ExecuteNonQuery();
                }
            }

            public override SqliteTransaction BeginTransaction(IsolationLevel isolationLevel, bool deferred)
            {
                return base.BeginTransaction(isolationLevel, true);
            }
        }

        /// <summary>
        /// Text command without a connection, its SQL translated for SQLite.
        /// </summary>
        public DbCommand GetSqlStringCommand(string query)
        {
            return new SqliteCommand(Translate(query));
        }

        /// <summary>
        /// Adds an input parameter; '@' is put before a name given without it, null becomes DBNull.
        /// </summary>
        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name.StartsWith("@", StringComparison.Ordinal) ? name : "@" + name;
            parameter.DbType = dbType;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        public DataSet ExecuteDataSet(DbCommand command)
        {
            return ExecuteDataSet(command, null);
        }

        /// <summary>
        /// All result sets of the command, as tables "Table", "Table1", ... with writable columns and no constraints.
        /// </summary>
        public DataSet ExecuteDataSet(DbCommand command, DbTransaction transaction)
        {
            return Run(command, transaction, cmd =>
            {
                DataSet ds = new DataSet();
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0)
                        {
                            ds.Tables.Add(ReadTable(reader, ds.Tables.Count == 0 ? "Table" : "Table" + ds.Tables.Count));
                        }
                    }
                    while (reader.NextResult());
                }
                return ds;
            });
        }

        public object ExecuteScalar(DbCommand command)
        {
            return ExecuteScalar(command, null);
        }

        public object ExecuteScalar(DbCommand command, DbTransaction transaction)
        {
            return Run(command, transaction, cmd => cmd.ExecuteScalar());
        }

        public int ExecuteNonQuery(DbCommand command)
        {
            return ExecuteNonQuery(command, null);
        }

        public int ExecuteNonQuery(DbCommand command, DbTransaction transaction)
        {
            return Run(command, transaction, cmd => cmd.ExecuteNonQuery());
        }

        /// <summary>
        /// Runs the command inside the transaction, else on its connection, else on a connection of its own.
        /// </summary>
        private T Run<T>(DbCommand command, DbTransaction transaction, Func<DbCommand, T> run)
        {
            if (transaction != null)
            {
                command.Connection = transaction.Connection;
                command.Transaction = transaction;
            }
            if (command.Connection != null)
            {
                return run(command);
            }
            using (DbConnection conn = CreateConnection())
            {
                conn.Open();
                command.Connection = conn;
                try
                {
                    return run(command);
                }
                finally
                {
                    command.Connection = null;
                }
            }
        }

        /// <summary>
        /// Reads one result set. Column types come from the declared SQL type, for an expression from
        /// its first non-null value; a repeated column name gets a number like the ADO.NET adapter gives.
        /// </summary>
        private static DataTable ReadTable(DbDataReader reader, string name)
        {
            DataTable schema = reader.GetSchemaTable();
            string[] declared = new string[reader.FieldCount];
            for (int i = 0; i < declared.Length; i++)
            {
                declared[i] = Equals(schema.Rows[i]["IsExpression"], true) ? null : reader.GetDataTypeName(i);
            }
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] values = new object[reader.FieldCount];
                reader.GetValues(values);
                rows.Add(values);
            }

            DataTable table = new DataTable(name);
            for (int i = 0; i < declared.Length; i++)
            {
                string column = reader.GetName(i);
                string unique = column;
                for (int n = 1; table.Columns.Contains(unique); n++)
                {
                    unique = column + n;
                }
                Type type = typeof(string);
                if (declared[i] != null)
                {
                    type = DeclaredType(declared[i].ToUpperInvariant());
                }
                else
                {
                    object first = rows.Find(r => !(r[i] is DBNull))?[i];
                    type = first == null ? typeof(string) : first.GetType();
                }
                table.Columns.Add(unique, type);
            }
            foreach (object[] values in rows)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    Type type = table.Columns[i].DataType;
                    if (!(values[i] is DBNull) && values[i].GetType() != type)
                    {
                        values[i] = Convert.ChangeType(values[i], type, CultureInfo.InvariantCulture);
                    }
                }
                table.Rows.Add(values);
            }
            table.AcceptChanges();
            return table;
        }

        private static Type DeclaredType(string sqlType)
        {
            if (sqlType.Contains("BIGINT")) return typeof(long);
            if (sqlType.Contains("INT")) return typeof(int);
            if (sqlType == "BIT") return typeof(bool);
            if (sqlType.Contains("DATE")) return typeof(DateTime);
            if (sqlType.Contains("DEC") || sqlType.Contains("NUMERIC") || sqlType.Contains("MONEY")) return typeof(decimal);
            if (sqlType.Contains("FLOAT") || sqlType.Contains("REAL") || sqlType.Contains("DOUBLE")) return typeof(double);
            return typeof(string);
        }

        /// <summary>
        /// SQL Server to SQLite: SELECT TOP n (LIMIT n at the end of that SELECT's parentheses or
        /// statement), WITH (NOLOCK), ISNULL, DBO.GetEOrderIDByRetailOrderID, CREATE CLUSTERED INDEX and
        /// #temporary tables. Quoted strings, [names] and -- comments are copied as they are.
        /// </summary>
        private static string Translate(string sql)
        {
            StringBuilder sb = new StringBuilder(sql.Length + 16);
            // One entry per open parenthesis, plus the statement: the LIMIT to add where it closes.
            Stack<string> limits = new Stack<string>();
            limits.Push(null);
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                string close = c == '\'' ? "'" : c == '"' ? "\"" : c == '[' ? "]"
                    : c == '-' && i + 1 < sql.Length && sql[i + 1] == '-' ? "\n" : null;
                if (close != null)
                {
                    int end = sql.IndexOf(close, i + 1, StringComparison.Ordinal);
                    end = end < 0 ? sql.Length : end + 1;
                    sb.Append(sql, i, end - i);
                    i = end;
                    continue;
                }
                bool wordStart = i == 0 || !(char.IsLetterOrDigit(sql[i - 1]) || "_@$#.".IndexOf(sql[i - 1]) >= 0);
                Match m = wordStart && (char.IsLetter(c) || c == '#') ? Idiom.Match(sql, i) : Match.Empty;
                if (m.Success)
                {
                    if (m.Groups["top"].Success)
                    {
                        limits.Pop();
                        limits.Push(" LIMIT " + m.Groups["top"].Value);
                        sb.Append("SELECT ");
                    }
                    else if (m.Groups["isnull"].Success) sb.Append("IFNULL(");
                    else if (m.Groups["index"].Success) sb.Append("CREATE INDEX");
                    else if (m.Groups["table"].Success) sb.Append("CREATE TEMP TABLE ");
                    else if (m.Groups["temp"].Success) sb.Append('[').Append(m.Value).Append(']');
                    i += m.Length;
                    continue;
                }
                if (c == '(')
                {
                    limits.Push(null);
                }
                else if ((c == ')' && limits.Count > 1) || (c == ';' && limits.Count == 1))
                {
                    sb.Append(limits.Pop());
                    if (c == ';')
                    {
                        limits.Push(null);
                    }
                }
                sb.Append(c);
                i++;
            }
            while (limits.Count > 0)
            {
                sb.Append(limits.Pop());
            }
            return sb.ToString();
        }
    }
}
