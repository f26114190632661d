using System.Text.Json;

namespace ZalveLix.Business;

/// <summary>
/// 服务端统一返回：status 0 成功，10001 部分设备不支持（data 为失败的资源 ID）
/// </summary>
public class ApiResult
{
    public int status { get; set; }

    public string? msg { get; set; }

    public JsonElement data { get; set; }

    /// <summary>
    /// 是否成功
    /// </summary>
    public bool IsSuccess => status == 0;

    public bool success => IsSuccess;

    /// <summary>
    /// 把 data 解析为 T
    /// </summary>
    public T? As<T>() => Parse<T>(data);

    /// <summary>
    /// 取 data 中 key 的值（key 为 "data" 时取 data 本身）
    /// </summary>
    public T? As<T>(string key)
    {
        if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty(key, out var value))
        {
            return Parse<T>(value);
        }
        return key == "data" ? Parse<T>(data) : default;
    }

    internal static T? Parse<T>(JsonElement element) =>
        element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
            ? default
            : element.GetRawText().Json<T>();
}

/// <summary>
/// data 类型为 T 的返回
/// </summary>
public class ApiResult<T> : ApiResult
{
    public T? As() => As<T>();
}
