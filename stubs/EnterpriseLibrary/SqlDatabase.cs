// Stand-in: Enterprise Library's SqlDatabase (SQL Server). SQL Server does not run here, so it is
// the SQLite-backed Database of Database.cs under the name the callers use.
namespace Microsoft.Practices.EnterpriseLibrary.Data.Sql
{
    /// <summary>
    /// The application's database, made from a connection string.
    /// </summary>
    public class SqlDatabase : Database
    {
        public SqlDatabase(string connectionString)
            : base(connectionString)
        {
        }
    }
}
