/*
 * Parses a JSON text once and answers lookups of its top-level members by name. The constructor
 * clones the root element so it stays valid after the JsonDocument is disposed. GetInt and
 * GetDataTable both find members through TryGet, which tries an exact name before a
 * case-insensitive one, and they return 0 or null when nothing usable matches.
 */
using System;
using System.Data;
using System.Text.Json;

namespace Torvoza.Json
{
    /// <summary>
    /// 服务入口的 JSON 参数，例如 {"platformID":2,"dtOrderID":[{"RetailOrderID":"R1"}]}
    /// </summary>
    public class JsonParams
    {
        private readonly JsonElement _root;

        /// <summary>
        /// 解析 JSON 参数文本（须为一个对象）
        /// </summary>
        /// <param name="json">JSON 文本</param>
        public JsonParams(string json)
        {
            // JsonDocument.Parse throws JsonException for malformed text; a root that is not an
            // object still parses, but every lookup then fails.
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                _root = doc.RootElement.Clone();
            }
        }

        /// <summary>
        /// 取整数参数（数字或数字字符串）；没有该参数或不是整数时返回 0
        /// </summary>
        /// <param name="name">参数名（不分大小写）</param>
        public int GetInt(string name)
        {
            JsonElement value;
            int result;
            if (!TryGet(name, out value))
                return 0;
            // Values such as 2.5 or 3000000000 fail TryGetInt32 and give 0, as does a boolean.
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out result))
                return result;
            // "7" and " 7 " parse, since the default integer style allows surrounding white space,
            // while "7.0" gives 0.
            if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out result))
                return result;
            return 0;
        }

        /// <summary>
        /// 把对象数组参数转为 DataTable：列为各对象属性名的并集（字符串列），值为文本，null 为 DBNull；没有该参数时返回 null
        /// </summary>
        /// <param name="name">参数名（不分大小写）</param>
        public DataTable GetDataTable(string name)
        {
            JsonElement array;
            if (!TryGet(name, out array) || array.ValueKind != JsonValueKind.Array)
                return null;

            DataTable table = new DataTable(name);
            // Example: [{"A":"x"},{"A":1,"B":null}] gives columns A and B. Row one has A="x" and B
            // as DBNull, row two has A="1" and B as DBNull; an empty array gives a table with no
            // columns and no rows.
            foreach (JsonElement item in array.EnumerateArray())
            {
                DataRow row = table.NewRow();
                // EnumerateObject throws InvalidOperationException when an array element is not an
                // object.
                foreach (JsonProperty property in item.EnumerateObject())
                {
                    // Columns appear in the order first seen; rows added before a column existed
                    // hold DBNull in it.
                    if (!table.Columns.Contains(property.Name))
                        table.Columns.Add(property.Name, typeof(string));
                    if (property.Value.ValueKind == JsonValueKind.String)
                        row[property.Name] = property.Value.GetString();
                    else if (property.Value.ValueKind != JsonValueKind.Null)
                        row[property.Name] = property.Value.GetRawText();
                }
                table.Rows.Add(row);
            }
            return table;
        }

        /// <summary>
        /// 按名称取成员：先精确匹配，再不分大小写
        /// </summary>
        private bool TryGet(string name, out JsonElement value)
        {
            if (_root.ValueKind != JsonValueKind.Object)
            {
                value = default(JsonElement);
                return false;
            }
            if (_root.TryGetProperty(name, out value))
                return true;
            // When several names differ only in case, the first in document order wins.
            foreach (JsonProperty property in _root.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
            return false;
        }
    }
}
