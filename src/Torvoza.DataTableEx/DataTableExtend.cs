using System.Data;

namespace Torvoza.DataTableEx
{
    /// <summary>
    /// DataTable 扩展方法
    /// </summary>
    public static class DataTableExtend
    {
        /// <summary>
        /// 取第一行符合筛选条件（DataTable.Select 表达式）的行；没有时返回 null
        /// </summary>
        /// <param name="table">表</param>
        /// <param name="filterExpression">筛选条件，例如 "ID='ReceiverName'"</param>
        public static DataRow FirstRow(this DataTable table, string filterExpression)
        {
            DataRow[] rows = table.Select(filterExpression);
            return rows.Length > 0 ? rows[0] : null;
        }
    }
}
