/*
 * Centralises WebView2 startup: every control uses one shared CoreWebView2Environment, whose user
 * data folder under V.AppDataDir is wiped when its machine marker differs from V.DeviceId. Ensure
 * reuses one initialisation task per control through a ConditionalWeakTable. EnsureCoreAsync
 * applies a 10-second timeout and turns off the status bar, default context menus and dev tools,
 * and Fail collapses the control on any failure. Navigate and NavigateToHtml check
 * V.IsWebView2Install, run Ensure, then load a URL or HTML, returning false instead of throwing.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Serilog;

namespace ZalveLix.Foundation.Extensions;

/// <summary>
/// WebView2 统一初始化入口。
/// 所有内嵌浏览器共享同一个 CoreWebView2Environment 单例，并使用固定的 userDataFolder。
/// </summary>
public static class WebView2Extension
{
    private static readonly object EnvironmentLock = new();
    /// <summary>
    /// Holds the creation task, not the environment, so every caller awaits the same creation; it
    /// is guarded by EnvironmentLock.
    /// </summary>
    private static Task<CoreWebView2Environment> _environmentTask;

    /// <summary>
    /// 跟踪每个 WebView2 实例的初始化任务，避免 Ensure 被并发触发时重复
    /// EnsureCoreWebView2Async（短生命周期控件会被 GC，条件弱引用不会强引用它）。
    /// </summary>
    private static readonly ConditionalWeakTable<WebView2, Task<bool>> InitTasks = new();

    /// <summary>
    /// 单例共享的 CoreWebView2Environment（全进程只创建一次，复用同一份 userDataFolder）。
    /// </summary>
    public static Task<CoreWebView2Environment> GetEnvironmentAsync()
    {
        lock (EnvironmentLock)
        {
            // A faulted or cancelled task is replaced, so a failed creation is retried on the next
            // call, while a pending or successful task is shared for the rest of the process.
            if (_environmentTask is null || _environmentTask.IsFaulted || _environmentTask.IsCanceled)
            {
                _environmentTask = CreateEnvironmentAsync();
            }
            return _environmentTask;
        }
    }

    private static async Task<CoreWebView2Environment> CreateEnvironmentAsync()
    {
        // 固定到应用数据目录下（与安装目录解耦）
        string userData = Path.Combine(V.AppDataDir, "WV2UserData");
        EnsureFreshProfile(userData);
        // A null browser folder selects the installed runtime, and the argument pins the device
        // scale factor to 1.0 whatever the system DPI.
        return await CoreWebView2Environment.CreateAsync(null, userData, new(
            additionalBrowserArguments: "--force-device-scale-factor=1.0"));
    }

    /// <summary>
    /// 若 profile 不是当前机器留下的（无机器标记文件或标记不一致）→ 清掉重建。
    /// 有当前机器的标记文件则跳过。
    /// </summary>
    private static void EnsureFreshProfile(string userDataFolder)
    {
        try
        {
            string curMachine = V.DeviceId ?? "";
            string markerFile = Path.Combine(userDataFolder, ".machine");

            if (Directory.Exists(userDataFolder))
            {
                string savedMachine = File.Exists(markerFile) ? File.ReadAllText(markerFile) : null;
                // A matching marker keeps the existing profile untouched.
                if (savedMachine == curMachine) return; // ✅ 同一台机器 → 信任 profile
                try
                {
                    Directory.Delete(userDataFolder, true);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "删除旧 WebView2 用户数据失败（可能被残留浏览器进程占用）");
                    // If deletion fails, no new marker is written; the old folder is still used
                    // for the environment, and the check runs again next time.
                    return;
                }
            }

            // Reached when the folder was missing or has just been deleted: it is recreated and
            // stamped with the current id, which is empty if the id is null.
            Directory.CreateDirectory(userDataFolder);
            File.WriteAllText(markerFile, curMachine);
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed so that environment creation still proceeds.
            Log.Error(ex, "EnsureFreshProfile");
        }
    }

    /// <summary>
    /// 确保 WebView2 内核已初始化。可并发安全地调用，只会初始化一次。
    /// <para>先 await 取到共享 Environment 再 Ensure。</para>
    /// </summary>
    public static async ValueTask<bool> Ensure(this WebView2 webView, [CallerMemberName] string memberName = "none")
    {
        if (webView.CoreWebView2 is not null) return true;
        // A caller arriving while initialisation is in flight awaits the same task instead of
        // starting a second EnsureCoreWebView2Async.
        if (InitTasks.TryGetValue(webView, out var existing))
        {
            return await existing;
        }

        var task = EnsureCoreAsync(webView, memberName);
        // The task is stored before the await so that concurrent callers can find it; the weak
        // table drops the entry once the control itself is collected.
        InitTasks.AddOrUpdate(webView, task);
        var ok = await task;
        // A successful task stays in the table, though later calls return early through the
        // CoreWebView2 check anyway.
        if (!ok) InitTasks.Remove(webView); // 失败则允许外层重试
        return ok;
    }

    private static async Task<bool> EnsureCoreAsync(WebView2 webView, string memberName)
    {
        try
        {
            var env = await GetEnvironmentAsync();
            var initTask = webView.EnsureCoreWebView2Async(env);
            // If the 10-second delay wins, initTask keeps running: the continuation logs any
            // eventual fault, and the control is collapsed with false returned, but a late success
            // is not undone.
            var winner = await Task.WhenAny(initTask, Task.Delay(TimeSpan.FromSeconds(10)));
            if (winner != initTask)
            {
                Log.Error("WebView2 初始化超时: {member}", memberName);
                _ = initTask.ContinueWith(t =>
                    Log.Error(t.Exception, "WebView2 初始化任务最终失败: {member}", memberName),
                    TaskContinuationOptions.OnlyOnFaulted);
                Fail(webView);
                return false;
            }
            // Awaiting the already-completed task rethrows its exception into the catch below.
            await initTask; // 捕获真实异常
            webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // 强制导航到 about:blank，确保导航事件链就绪
            webView.CoreWebView2.Navigate("about:blank");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "WebView2 初始化失败: {member}", memberName);
            Fail(webView);
            return false;
        }
    }

    /// <summary>
    /// Setting Visibility from a thread that does not own the control throws; that exception is
    /// ignored here.
    /// </summary>
    private static void Fail(WebView2 webView)
    {
        // 失败/卡死时折叠，避免把占位符当白色叠层盖在应用之上
        try { webView.Visibility = System.Windows.Visibility.Collapsed; } catch { }
    }

    public static async Task<bool> Navigate(this WebView2 webView, string url, [CallerMemberName] string memberName = "none")
    {
        try
        {
            // Returns false without touching the control if the runtime is not installed.
            // memberName is passed on so that logs name the original caller, not this method.
            if (!V.IsWebView2Install()) return false;
            if (!await webView.Ensure(memberName)) return false;
            // True means navigation was started, not that the page has loaded.
            webView.CoreWebView2?.Navigate(url);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "WebView2 Navigate: {url}", url);
            Fail(webView);
            return false;
        }
    }

    public static async Task<bool> NavigateToHtml(this WebView2 webView, string html, [CallerMemberName] string memberName = "none")
    {
        try
        {
            if (!V.IsWebView2Install())
                return false;
            if (!await webView.Ensure(memberName))
                return false;
            // True means the HTML was handed to the control, not that it rendered.
            webView.CoreWebView2?.NavigateToString(html);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "WebView2 NavigateToHtml");
            Fail(webView);
            return false;
        }
    }
}
