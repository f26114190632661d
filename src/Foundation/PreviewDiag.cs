/*
 * Debug-level diagnostics for card previews, written to Serilog only when Debug is enabled. Change
 * suppresses repeats by remembering the last state for each device id and key pair. ResetDevice
 * forgets those states so the next one is logged again. The formatting helpers build log text with
 * sn masked and token values hidden.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Serilog;
using Serilog.Events;
using ZalveLix.Models;

namespace ZalveLix.Foundation;

/// <summary>
/// 卡片预览诊断日志（调试级别开启时写入 Serilog）
/// </summary>
public static class PreviewDiag
{
    /// <summary>
    /// 每台设备每个环节上次记下的状态，只在状态变化时再写
    /// </summary>
    private static readonly ConcurrentDictionary<(long id, string key), string> lastStates = new();

    /// <summary>
    /// 是否开启诊断日志
    /// </summary>
    public static bool Enabled => Log.IsEnabled(LogEventLevel.Debug);

    /// <summary>
    /// 记一条诊断日志
    /// </summary>
    public static void Info(string stage, string? name, string message)
    {
        if (!Enabled) return;
        Log.Debug("[预览诊断][{Stage}] {Name} {Message}", stage, name ?? "", message);
    }

    /// <summary>
    /// 某环节状态变化时才记日志（相同状态不重复写）
    /// </summary>
    public static void Change(long id, string key, string stage, string? name, string state)
    {
        if (!Enabled) return;
        // An unseen pair returns null, so the first state reported for it is logged.
        var last = lastStates.GetValueOrDefault((id, key));
        if (last == state) return;
        lastStates[(id, key)] = state;
        Info(stage, name, state);
    }

    /// <summary>
    /// 清掉设备记下的状态（卡片重新进入可视区时）
    /// </summary>
    public static void ResetDevice(long id)
    {
        // Removing entries while enumerating Keys is allowed, because ConcurrentDictionary.Keys is
        // a snapshot. This runs even when logging is disabled.
        foreach (var key in lastStates.Keys.Where(x => x.id == id))
            lastStates.TryRemove(key, out _);
    }

    /// <summary>
    /// 预览相关字段摘要（敏感字段打码）
    /// </summary>
    public static string Fields(CloudPhoneModel? phone)
    {
        if (phone == null) return "[phone=null]";
        return $"[id={phone.id} businessStatus={phone.businessStatus} resourceStatus={phone.resourceStatus} " +
               $"internetHttp={phone.internetHttp ?? "<空>"} localIp={phone.localIp ?? "<空>"} sn={Mask(phone.sn)} " +
               $"cardToken={(string.IsNullOrWhiteSpace(phone.cardToken) ? "<空>" : "有")} PaaS={phone.IsPaaS}]";
    }

    /// <summary>
    /// 预览图三要素（sn / localIp / internetHttp）是否齐全
    /// </summary>
    public static bool HasPreviewFields(CloudPhoneModel? phone) =>
        phone != null
        && !string.IsNullOrWhiteSpace(phone.sn)
        && !string.IsNullOrWhiteSpace(phone.localIp)
        && !string.IsNullOrWhiteSpace(phone.internetHttp);

    /// <summary>
    /// 打码：只留前后各 4 位
    /// </summary>
    public static string Mask(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "<空>";
        // Example: "ABCDEFGHIJ" becomes "ABCD***GHIJ". Values of eight characters or fewer are
        // fully starred, so no part of them shows.
        return value.Length <= 8 ? new string('*', value.Length) : $"{value[..4]}***{value[^4..]}";
    }

    /// <summary>
    /// 去掉链接里的 token 值
    /// </summary>
    public static string SafeUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return "<空>";
        // Replaces each token= value up to the next & or the end of the string, ignoring case.
        // Example: "?Token=abc&x=1" becomes "?Token=***&x=1".
        return Regex.Replace(url, "(token=)[^&]*", "$1***", RegexOptions.IgnoreCase);
    }
}
