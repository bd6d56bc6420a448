/*
 * Small stateless helpers for loosely shaped data: a DataRow read that tolerates a missing column,
 * a dictionary lookup that falls back to a case-insensitive scan, and a string wrapper over
 * Regex.IsMatch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;

namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// DataRow、Dictionary、string 扩展方法
    /// </summary>
    public static class Extension
    {
        /// <summary>
        /// 取行中某列的值；行所在的表没有该列时返回默认值
        /// </summary>
        /// <param name="row">行</param>
        /// <param name="columnName">列名</param>
        /// <param name="defaultValue">默认值</param>
        public static object DataRowGetColValue(this DataRow row, string columnName, object defaultValue = null)
        {
            // The check is on the table's schema, not on the value, so a present column holding
            // DBNull returns DBNull, not defaultValue.
            return row.Table.Columns.Contains(columnName) ? row[columnName] : defaultValue;
        }

        /// <summary>
        /// 按键（不分大小写）取字典值；字典为 null 或没有该键时返回默认值
        /// </summary>
        /// <param name="dic">字典</param>
        /// <param name="key">键</param>
        /// <param name="defaultValue">默认值</param>
        public static T GetDicValueCaseInsensitive<T>(this Dictionary<string, T> dic, string key, T defaultValue)
        {
            if (dic == null)
                return defaultValue;
            T value;
            // The exact-key hash lookup runs first, and the loop only runs on a miss: key
            // "sessionkey" finds "SessionKey" there. If several keys differ only by case and none
            // matches exactly, the first one in enumeration order wins.
            if (dic.TryGetValue(key, out value))
                return value;
            foreach (KeyValuePair<string, T> pair in dic)
            {
                if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
                    return pair.Value;
            }
            return defaultValue;
        }

        /// <summary>
        /// 正则匹配（Regex.IsMatch）
        /// </summary>
        /// <param name="input">文本</param>
        /// <param name="pattern">正则表达式</param>
        public static bool IsMatch(this string input, string pattern)
        {
            return Regex.IsMatch(input, pattern);
        }
    }
}
