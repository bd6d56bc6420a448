using System;
using System.Collections.Generic;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 通用 SQL 帮助
    /// </summary>
    public static class Commons
    {
        /// <summary>
        /// 在新连接上执行 SQL，返回第一行第一列（无行时为 null）
        /// </summary>
        /// <param name="sql">SQL</param>
        /// <param name="parameters">参数名（不带 @）→ 值</param>
        public static object GetScalar(string sql, Dictionary<string, string> parameters = null)
        {
            return DatabaseService.Scalar(null, null, null, sql, parameters);
        }

        /// <summary>
        /// 系统选项（KS2_Options 中 KSCustomer_ID 为空的行）的值，没有时为 ""
        /// </summary>
        internal static string GetOptionData(string key)
        {
            return Convert.ToString(GetScalar("SELECT TOP 1 CA.[Data] FROM KS2_Options CA WHERE CA.[Key]=@Key AND ISNULL(CA.KSCustomer_ID,'')=''",
                new Dictionary<string, string> { { "Key", key } }));
        }
    }
}
