/*
 * Converts objects to and from JSON with one shared option set. Property names match
 * case-insensitively, numbers may be read from quoted strings, and non-ASCII text is written
 * without escaping. Reading returns default instead of throwing when the text is blank or
 * malformed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalveLix
{
    /// <summary>
    /// JSON 序列化扩展
    /// </summary>
    public static class JsonExtends
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        /// <summary>
        /// Serialization uses the runtime type, so an anonymous object passed as object keeps all
        /// of its members. Null input is written as the text "null".
        /// </summary>
        public static string Json(this object? obj) => JsonSerializer.Serialize(obj, obj?.GetType() ?? typeof(object), Options);

        public static string ToJson(this object? obj) => obj.Json();

        public static T? Json<T>(this string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return default;
            try
            {
                // With AllowReadingFromString, {"id":"12"} fills a long id with 12.
                return JsonSerializer.Deserialize<T>(text, Options);
            }
            catch (JsonException)
            {
                return default;
            }
        }

        /// <summary>
        /// 取 JSON 对象文本中 key 的值
        /// </summary>
        public static T? As<T>(this string? text, string key)
        {
            if (string.IsNullOrWhiteSpace(text)) return default;
            try
            {
                using var doc = JsonDocument.Parse(text);
                // Only a top-level JSON object is searched; an array or scalar root, or a missing
                // key, gives default.
                return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(key, out var value)
                    ? value.Deserialize<T>(Options)
                    : default;
            }
            catch (JsonException)
            {
                return default;
            }
        }
    }
}
