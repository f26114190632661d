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

        public static string Json(this object? obj) => JsonSerializer.Serialize(obj, obj?.GetType() ?? typeof(object), Options);

        public static string ToJson(this object? obj) => obj.Json();

        public static T? Json<T>(this string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return default;
            try
            {
                return JsonSerializer.Deserialize<T>(text, Options);
            }
            catch (JsonException)
            {
                return default;
            }
        }
    }
}
