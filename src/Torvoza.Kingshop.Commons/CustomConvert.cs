using System;
using System.Globalization;
using Torvoza.Core;

namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// 带默认值的类型转换
    /// </summary>
    public static class CustomConvert
    {
        /// <summary>
        /// 转为 bool："1"、1、true、"true" 为 true，"0"、0、false、"false" 为 false（不分大小写），其它（null、DBNull、空白、无法识别）返回默认值
        /// </summary>
        /// <param name="value">值</param>
        /// <param name="defaultValue">默认值</param>
        public static bool ToBool<T>(this T value, bool defaultValue)
        {
            string text = ConvertService.ConvertToString(value).Trim();
            bool result;
            if (text == "1")
                return true;
            if (text == "0")
                return false;
            return bool.TryParse(text, out result) ? result : defaultValue;
        }

        /// <summary>
        /// 转为 int；null、DBNull、空白或无法转换时返回默认值
        /// </summary>
        /// <param name="value">值</param>
        /// <param name="defaultValue">默认值</param>
        public static int ToInt32<T>(this T value, int defaultValue = 0)
        {
            int? result = ToInt32OrNull(value, null);
            return result ?? defaultValue;
        }

        /// <summary>
        /// 转为 int?；null、DBNull、空白或无法转换时返回默认值
        /// </summary>
        /// <param name="value">值</param>
        /// <param name="defaultValue">默认值</param>
        public static int? ToInt32OrNull<T>(T value, int? defaultValue)
        {
            if (value is bool)
                return (bool)(object)value ? 1 : 0;
            string text = (Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
            decimal number;
            if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                && number >= int.MinValue && number <= int.MaxValue)
                return (int)number;
            return defaultValue;
        }

        /// <summary>
        /// 转为字符串；null 与 DBNull 返回默认值（默认 ""）
        /// </summary>
        /// <param name="value">值</param>
        /// <param name="defaultValue">默认值</param>
        public static string ToString(object value, string defaultValue = "")
        {
            if (value == null || value is DBNull)
                return defaultValue;
            return value.ToString();
        }

        /// <summary>
        /// 序列化为 JSON 文本（null 为 "null"）
        /// </summary>
        /// <param name="value">对象</param>
        public static string ToJson(this object value)
        {
            return Torvoza.Json.Converter.SerializeObject(value);
        }
    }
}
