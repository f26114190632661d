using Serilog;

namespace ZalveLix.Foundation;

/// <summary>
/// 日志（写入 Serilog）
/// </summary>
public static class MsLogger
{
    /// <summary>
    /// 错误日志
    /// </summary>
    public static void Error(string message)
    {
        Log.Error(message);
    }
}
