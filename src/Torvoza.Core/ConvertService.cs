/*
 * Turns loosely typed values such as DataRow cells into string, int, long, bool and DateTime,
 * returning a default instead of throwing. ConvertToInt and ConvertToInt64 share TryGetDecimal and
 * then check the target range, so an out-of-range value gives 0 rather than wrapping.
 * ConvertToBool and ConvertToDateTime parse text under the invariant culture.
 */
using System;
using System.Globalization;

namespace Torvoza.Core
{
    /// <summary>
    /// 容错的类型转换（null、DBNull 与无法转换的值都给出默认值，不抛异常）
    /// </summary>
    public static class ConvertService
    {
        /// <summary>
        /// 转为字符串；null 与 DBNull 返回 ""（从不返回 null）
        /// </summary>
        public static string ConvertToString(object value)
        {
            if (value == null || value is DBNull)
                return string.Empty;
            return value.ToString() ?? string.Empty;
        }

        /// <summary>
        /// 转为 int；不是数字（或超出范围）时返回 0，小数截去小数部分
        /// </summary>
        public static int ConvertToInt(object value)
        {
            decimal d;
            // Example: "12.9" parses to 12.9 and the cast truncates it to 12 ("-12.9" to -12);
            // 3000000000 is above int.MaxValue and gives 0.
            if (TryGetDecimal(value, out d) && d >= int.MinValue && d <= int.MaxValue)
                return (int)d;
            return 0;
        }

        /// <summary>
        /// 转为 long；不是数字（例如 "111,222"）或超出范围时返回 0
        /// </summary>
        public static long ConvertToInt64(object value)
        {
            decimal d;
            if (TryGetDecimal(value, out d) && d >= long.MinValue && d <= long.MaxValue)
                return (long)d;
            return 0;
        }

        /// <summary>
        /// 转为 bool；true、1、"1"、"true"（不分大小写）为 true，其它（null、DBNull、""）为 false
        /// </summary>
        public static bool ConvertToBool(object value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            text = text == null ? string.Empty : text.Trim();
            // A boolean true formats as "True" and matches without regard to case, and 1 formats
            // as "1"; "yes" or 2 give false.
            return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 转为 DateTime；null、DBNull 或无法解析时返回 DateTime.MinValue
        /// </summary>
        public static DateTime ConvertToDateTime(object value)
        {
            if (value is DateTime)
                return (DateTime)value;
            DateTime result;
            // The invariant culture reads slashed numeric dates month first; unparseable text
            // gives DateTime.MinValue.
            if (DateTime.TryParse(ConvertToString(value).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                return result;
            return DateTime.MinValue;
        }

        /// <summary>
        /// 取数值：bool 记为 1/0，字符串按不带千分位的十进制数解析，其它可转换的数值类型直接转换
        /// </summary>
        private static bool TryGetDecimal(object value, out decimal result)
        {
            result = 0;
            if (value == null || value is DBNull)
                return false;
            if (value is bool)
            {
                result = (bool)value ? 1 : 0;
                return true;
            }
            if (value is string || value is char)
                return decimal.TryParse(value.ToString().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
            try
            {
                // Non-string numbers are truncated here, so a double 2.7 gives 2; NaN or a double
                // too large for decimal raises OverflowException and yields false.
                result = decimal.Truncate(Convert.ToDecimal(value, CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is OverflowException || ex is FormatException)
            {
                return false;
            }
        }
    }
}
