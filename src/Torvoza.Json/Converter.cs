using System.Text.Encodings.Web;
using System.Text.Json;

namespace Torvoza.Json
{
    /// <summary>
    /// JSON 序列化
    /// </summary>
    public static class Converter
    {
        private static readonly JsonSerializerOptions _options = new JsonSerializerOptions
        {
            IncludeFields = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>
        /// 把对象序列化为 JSON 文本（公开属性与字段；null 为 "null"）
        /// </summary>
        /// <param name="value">对象</param>
        public static string SerializeObject(object value)
        {
            return JsonSerializer.Serialize(value, _options);
        }
    }
}
