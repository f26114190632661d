// 替身：厂商云手机串流 SDK（PaaSSdk）的 ClientManager；替身里的云机实例（CloudPhoneDevice）也记在这里。
using System.Collections.Concurrent;

namespace PaaSSdk;

/// <summary>
/// SDK 全局管理：已创建的客户端与各云机实例
/// </summary>
public static class ClientManager
{
    private static readonly ConcurrentDictionary<string, CloudPhoneDevice> devices = new();

    internal static readonly ConcurrentDictionary<PaaSClient, byte> Clients = new();

    /// <summary>
    /// 按实例 ID 取云机（没有则按默认屏幕新建）
    /// </summary>
    public static CloudPhoneDevice Device(string instanceId) => devices.GetOrAdd(instanceId, _ => new CloudPhoneDevice());

    /// <summary>
    /// 按云机上的路径找文件
    /// </summary>
    internal static byte[]? FindFile(string remotePath)
    {
        foreach (var device in devices.Values)
        {
            lock (device)
            {
                if (device.Files.TryGetValue(remotePath, out var data))
                {
                    return data;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// 关闭全部客户端的串流与预览
    /// </summary>
    public static void Shutdown()
    {
        foreach (var client in Clients.Keys.ToList())
        {
            client.Dispose();
        }
    }
}

/// <summary>
/// 一台云机实例的状态：屏幕、收到的输入、存储（应用在服务替身那里）
/// </summary>
public sealed class CloudPhoneDevice
{
    public int Width { get; set; } = 720;

    public int Height { get; set; } = 1280;

    /// <summary>
    /// 收到的按键、触控、文字、剪贴板等输入（如 "key 3"）
    /// </summary>
    public List<string> Input { get; } = new();

    /// <summary>
    /// 云机存储：路径 → 内容
    /// </summary>
    public Dictionary<string, byte[]> Files { get; } = new();
}
