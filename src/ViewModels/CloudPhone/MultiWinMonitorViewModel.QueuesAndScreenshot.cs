/*
 * Partial view-model code for the multi-window monitor that batch-captures screenshots of the
 * selected cloud phones and loads renewal warning counts into its own properties and the main
 * window. Static queues and a dictionary are shared by every instance of the view model. A nested
 * state type groups one WebSocket link with its client, connection flags and retry count. Search
 * text changes are passed on to a debounce step.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json.Linq;
using ZalveLix.Business;
using ZalveLix.Foundation;
using ZalveLix.WindowViews;
using WatsonWebsocket;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace ZalveLix.ViewModels.CloudPhone;

/// <summary>
///     子窗口
/// </summary>
public partial class MultiWinMonitorViewModel : ViewModelBase
{
    private static readonly ConcurrentDictionary<long, long> _recoveryEpoch = new();

    private static readonly ConcurrentQueue<string> Commands = new();

    private static readonly ConcurrentQueue<(int op, int keyCode, string text, int action, int x, int y, int w, int h, int id)> PaasCommands = new();

    /// <summary>
    /// Tracks one link's WatsonWsClient together with its connected and connecting flags and its
    /// retry counter.
    /// </summary>
    private class ConnectionState
    {
        public string Link { get; set; } = "";
        public WatsonWsClient? Client { get; set; }
        public bool IsConnected { get; set; }
        public int RetryCount { get; set; }
        public bool IsConnecting { get; set; }
    }

    #region Search

    partial void OnSearchTextChanged(string value)
    {
        DebounceSearch(value);
    }

    #endregion Search

    /// <summary>
    /// 批量截图（先取未挂载云机的挂载信息），存到系统临时目录 cutscreen 并打开该目录
    /// </summary>
    public async void BatchScreenShot()
    {
        BatchOpPopup = false;
        if (!SelectTipsAndBatch()) return;
        // Mount details are fetched first for selected phones whose IsLoadSound is false, so that
        // more of them have a MediaStreamClient for the steps below.
        foreach (var item in PhoneSelectedList.Values.Where(x => !x.IsLoadSound))
            await item.GetCloudPhoneMount();

        await PhoneSelectedList.Values.Where(x => x.MediaStreamClient != null).ToList()
            .ForEachAsync(async (item, token) => { await item.ScreenShot(); });

        //循环云机id,然后截图每张保存到电脑硬盘上
        var received = 0;
        // Each callback drops a non-zero code or empty image data. A valid image bumps the shared
        // counter atomically, because replies may arrive on other threads, and is saved under the
        // phone's diskName.
        foreach (var item in PhoneSelectedList.Values.Where(x => x.MediaStreamClient != null))
            item.MediaStreamClient!.ScreenShotStatus = (code, imageData) =>
            {
                if (code != 0 || string.IsNullOrWhiteSpace(imageData)) return;
                Interlocked.Increment(ref received);
                item.MediaStreamClient?.DownloadFile(imageData, item.PhoneVM.Phone.diskName);
            };
        foreach (var item in PhoneSelectedList.Values.Where(x => x.MediaStreamClient != null))
        {
            item.MediaStreamClient?.ScreenShot();
        }

        // Only replies that arrive within this one-second wait count. With zero replies the error
        // toast is shown and no folder is opened.
        await Task.Delay(1000);
        if (Volatile.Read(ref received) == 0)
        {
            VToastBox.ShowError("截图失败");
            return;
        }
        VToastBox.ShowSuccess("截图成功");
        // The cutscreen folder under the temp path is created if absent, so it can be opened even
        // when it does not yet exist.
        var path = Path.Combine(Path.GetTempPath(), "cutscreen");
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
        VWindowsApi.OpenFolderAndSelectItem(path, "");
    }

    // 续费预警
    private async void LoadExpiredCount()
    {
        try
        {
            var result = await VLogic.GetUserCardStatusList();

            // A null result leaves every count at 0.
            ExpiringCount = result?.As<int>("dueNumber") ?? 0; //即将到期数量
            MaintainCount = result?.As<int>("maintenanceNumber") ?? 0; //维护停机数量
            FaultCount = result?.As<int>("faultNumber") ?? 0; //故障停机数量

            // The renewal tip is shown only when at least one card is about to expire. For
            // example, 3 shows the tip with a count of 3, and 0 collapses it.
            if (V.MainWindow.VM != null)
                V.MainWindow.VM.IsRenewalTip = ExpiringCount > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (V.MainWindow.VM != null)
                V.MainWindow.VM.RenewalCount = ExpiringCount;
        }
        catch (Exception ex)
        {
            // On failure the exception is logged, and any counts set before it stay as they are.
            MsLogger.Error($"LoadExpiredCount 异常 {ex}");
        }
    }
}
