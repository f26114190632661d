using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BY;
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;
using ZalveLix.Business;
using ZalveLix.Foundation;
using ZalveLix.Foundation.Enums;
using ZalveLix.Foundation.External;
using ZalveLix.Models;
using ZalveLix.ViewModels.CloudPhone;
using ZalveLix.Views;
using ZalveLix.WindowViews;

namespace ZalveLix.ViewModels;

public partial class VMediaChannelViewModel
{
    /// <summary>
    /// 清晰度档位：码率（WebRTC）与视频分辨率、帧率（PaaS）
    /// </summary>
    private static readonly (int Kbps, int Width, int Height, int Fps)[] DefinitionLevels =
        [(1500, 540, 960, 30), (3000, 720, 1280, 30), (6000, 1080, 1920, 60)];

    private PaaSMediaStream? mediaClient;
    private VVideo? video;
    private ClipboardView? clipboardView;
    private VItemViewModel<int>? definitionItem;
    /// <summary>
    /// Assumed 720×1280 portrait until the cloud phone reports its resolution.
    /// </summary>
    private ResolutionRatio resolution = new(0, 720, 1280, 0);
    private VScreenDirection currentWindowDirection = VScreenDirection.Vertical;
    private VScreenDirection currentVideoDirection = VScreenDirection.Vertical;
    private int rotationValue;
    private string? displayApp;
    private bool isReload;
    private bool isSwitching;
    private bool isReProduceText;
    private bool isClosed;
    private int connectAttempt;
    private DateTime webRtcStartConnectedTime;
    private readonly Stopwatch ShowStopwatch = new();
    private DispatcherTimer? webRtcConnectTimer;
    private readonly DispatcherTimer statusTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly DispatcherTimer streamStatusTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly DispatcherTimer exceptTimer = new() { Interval = TimeSpan.FromSeconds(30) };

    [ObservableProperty]
    private CloudPhoneModel phone;

    /// <summary>
    /// 是否同步操作的设备
    /// </summary>
    [ObservableProperty]
    private bool isSynchronize;

    /// <summary>
    /// 是否同步操作的主控
    /// </summary>
    [ObservableProperty]
    private bool isMainSynchronize;

    [ObservableProperty]
    private bool isLoading = true;

    /// <summary>
    /// WebRTC 画面
    /// </summary>
    [ObservableProperty]
    private WriteableBitmap? writeable;

    [ObservableProperty]
    private Visibility errorVisibility = Visibility.Collapsed;

    /// <summary>
    /// 画面（首帧后显示）
    /// </summary>
    [ObservableProperty]
    private Visibility webRtcVisibility = Visibility.Collapsed;

    /// <summary>
    /// PaaS 原生画面（首帧后显示）
    /// </summary>
    [ObservableProperty]
    private Visibility mediaHostVisibility = Visibility.Collapsed;

    [ObservableProperty]
    private WebRtcParams rtcParams = new();

    [ObservableProperty]
    private string latencyText = "";

    [ObservableProperty]
    private string latencyColor = "#FFFFFF";

    /// <summary>
    /// 首帧用时
    /// </summary>
    [ObservableProperty]
    private TimeSpan oneFrameTime;

    /// <summary>
    /// 云机上的应用（PaaS）
    /// </summary>
    [ObservableProperty]
    private List<AppPackageModel> appList = [];

    [ObservableProperty]
    private ClipboardViewModel? clipboardViewModel;

    public VMediaChannelViewModel(CloudPhoneModel phone)
    {
        this.phone = phone;
        Definitions = DefinitionLevels.Select(x => new VItemViewModel<int> { Value = x.Kbps }).ToList();
        // Starts at the middle level, 3000 kbps.
        definitionItem = Definitions[1];
        definitionItem.IsSelected = true;
        statusTimer.Tick += StatsPullTimer_Tick;
        streamStatusTimer.Tick += StreamStatusTimer_Tick;
    }

    /// <summary>
    /// 云机窗口
    /// </summary>
    public new VMediaChannelView View
    {
        get => (VMediaChannelView)base.View!;
        set => base.View = value;
    }

    /// <summary>
    /// 可切换的云机（列表顺序）
    /// </summary>
    public List<CloudPhoneModel> PhoneList { get; set; } = [];

    /// <summary>
    /// 平铺窗口：大小由平铺决定，不按画面比例调整，也不记位置
    /// </summary>
    public bool IsTileMode { get; set; }

    /// <summary>
    /// 窗口关闭（或切换到别的云机）后执行
    /// </summary>
    public Action? Closed { get; set; }

    /// <summary>
    /// PaaS 渲染用的原生窗口
    /// </summary>
    public HwndHost? EmbedMediaControl { get; private set; }

    /// <summary>
    /// 清晰度选项（值为码率 kbps）
    /// </summary>
    public List<VItemViewModel<int>> Definitions { get; }

    /// <summary>
    /// 画面宽高比（随窗口横竖）
    /// </summary>
    public double VideoAspect
    {
        get
        {
            // 720×1280 gives 0.5625. A horizontal window inverts it to about 1.78. A zero size
            // falls back to 9:16.
            var ratio = resolution is { Width: > 0, Height: > 0 } ? (double)resolution.Width / resolution.Height : 9.0 / 16;
            return currentWindowDirection == VScreenDirection.Horizontal ? 1 / ratio : ratio;
        }
    }

    /// <summary>
    /// 是否在同步操作中（本机是同步设备且同步已开启）
    /// </summary>
    private bool isMultiControl => IsSynchronize && MultiWinMonitorViewModel.Self?.SyncOperateSelected == true;

    private WebRtcNetAnalysisModel? WebRtcNetAnalysis => Phone.WebRtcNetAnalysis;

    /// <summary>
    /// 恢复窗口上次的位置与大小；没有记录或已不在屏幕内时高取工作区的八成，主控窗口靠左，其余居中
    /// </summary>
    public static void Set(Window view, long phoneId, bool isMainSynchronize)
    {
        var area = SystemParameters.WorkArea;
        view.WindowStartupLocation = WindowStartupLocation.Manual;
        PhoneWindowDataModel? data = null;
        try
        {
            data = VSQLite.Select<PhoneWindowDataModel, long>(phoneId);
        }
        catch (Exception e)
        {
            Log.Error(e, "VMediaChannelViewModel.Set");
        }
        // A saved rectangle is used only when it still overlaps the work area. Read errors are
        // logged and fall through to the default.
        if (data is { Width: > 0, Height: > 0 } && area.IntersectsWith(new Rect(data.X, data.Y, data.Width, data.Height)))
        {
            (view.Left, view.Top, view.Width, view.Height) = (data.X, data.Y, data.Width, data.Height);
            return;
        }
        // With a work area 1000 high, this gives height 800 and top 100. Left is centred on the
        // view's current Width.
        view.Height = area.Height * 0.8;
        view.Top = area.Top + area.Height * 0.1;
        view.Left = isMainSynchronize ? area.Left : area.Left + (area.Width - view.Width) / 2;
    }

    /// <summary>
    /// 窗口打开：登记并连接
    /// </summary>
    public void Loaded()
    {
        NameView();
        // Registered before connecting so lookups by phone id find this window during the connect.
        V.OpenedVM[Phone.id] = this;
        if (MultiWinMonitorViewModel.Self?.PhoneItemList.FirstOrDefault(IsCurrentPhone) is { } item)
        {
            item.IsOperating = true;
        }
        _ = ConnectAsync();
    }

    /// <summary>
    /// 关闭窗口
    /// </summary>
    public void Close()
    {
        View.Close();
    }

    /// <summary>
    /// 窗口关闭前记下位置与大小（平铺、最大化、最小化时不记）
    /// </summary>
    public void SaveWindowData()
    {
        // Tiled, maximized or minimized bounds are not stored, so the last normal size is kept.
        if (IsTileMode || View.WindowState != WindowState.Normal)
        {
            return;
        }
        try
        {
            VSQLite.Insert(new PhoneWindowDataModel
            {
                Id = Phone.id,
                X = View.Left,
                Y = View.Top,
                Width = View.ActualWidth,
                Height = View.ActualHeight,
            });
        }
        catch (Exception e)
        {
            Log.Error(e, "VMediaChannelViewModel.SaveWindowData");
        }
    }

    /// <summary>
    /// 窗口已关闭：断开并释放
    /// </summary>
    public void ViewClosed()
    {
        // Set first so callbacks arriving during Disconnect skip OnMediaStreamDisconnected and its
        // reload.
        isClosed = true;
        exceptTimer.Stop();
        Disconnect();
        Release();
    }

    /// <summary>
    /// 重新连接
    /// </summary>
    public void Reload()
    {
        Disconnect();
        _ = ConnectAsync();
    }

    #region 连接

    private async Task ConnectAsync()
    {
        // connectAttempt is a token. Disconnect and each new connect bump it, so work resumed
        // after an await compares and bails if superseded.
        var attempt = ++connectAttempt;
        IsLoading = true;
        ErrorVisibility = Visibility.Collapsed;
        webRtcStartConnectedTime = DateTime.Now;
        ShowStopwatch.Restart();
        try
        {
            // A reload or switch forces a fresh mount, because the stored address and token may be
            // stale.
            var mounted = await MountAsync(Phone, isReload || isSwitching);
            if (attempt != connectAttempt || isClosed)
            {
                return;
            }
            if (!mounted)
            {
                OnMediaStreamDisconnected();
            }
            else if (Phone.IsPaaS)
            {
                await ConnectPaaSAsync(attempt);
            }
            else
            {
                await ConnectVideoAsync(attempt);
            }
        }
        catch (Exception e)
        {
            Log.Error(e, "VMediaChannelViewModel.ConnectAsync");
            if (attempt == connectAttempt && !isClosed)
            {
                OnMediaStreamDisconnected();
            }
        }
    }

    /// <summary>
    /// 没有连接信息（或重连、切换时令牌可能已更新）时先挂载云机（取连接地址与令牌）
    /// </summary>
    private static async Task<bool> MountAsync(CloudPhoneModel phone, bool force)
    {
        // Without force, PaaS never mounts, and WebRTC mounts only when there is no address yet.
        if (!force && (phone.IsPaaS || !string.IsNullOrEmpty(phone.internetHttp)))
        {
            return true;
        }
        var api = await VLogic.GetRbd2(phone.id);
        if (api?.IsSuccess != true || api.As() is not { } model)
        {
            Log.Error("{0} 挂载失败 {1}", phone.diskName, api?.msg ?? "http error");
            return false;
        }
        // Copies the mounted connection info into the shared phone model.
        V.ObjectByCopy(phone, model);
        return true;
    }

    private async Task ConnectPaaSAsync(int attempt)
    {
        var client = new PaaSMediaStream();
        mediaClient = client;
        EmbedMediaControl = View.MediaHost;
        var dispatcher = View.Dispatcher;
        // SDK callbacks are moved to the UI thread. The client identity check drops events from a
        // client already replaced or stopped.
        client.ConnectStatus = state => dispatcher.InvokeAsync(() =>
        {
            if (mediaClient == client) MediaClient_StateChanged(state);
        });
        client.FirstFrameRendered = () => dispatcher.InvokeAsync(() =>
        {
            if (mediaClient != client) return;
            ErrorVisibility = Visibility.Collapsed;
            MediaHostVisibility = Visibility.Visible;
            OnFirstFramePainted();
            ApplyDefinition();
            streamStatusTimer.Start();
            ReportCardLinkLog(WebRtcNetAnalysis?.OutIpPort ?? "", webRtcStartConnectedTime, 1, 1, "");
        });
        client.SystemResolutionResult = (code, message, w, h) => dispatcher.InvokeAsync(() =>
        {
            if (mediaClient != client || code != 0 || w <= 0 || h <= 0) return;
            MediaClient_ResolutionChanged(code, message, w, h);
            View.FitVideo();
        });
        client.StreamStatus = p => dispatcher.InvokeAsync(() =>
        {
            RtcParams = p;
            WebRtcLatencyState(p);
        });
        client.CloudPhoneAppInfoListResult = apps => dispatcher.InvokeAsync(() => AppList = apps);

        await client.SetWebRtcInfo(Phone);
        // Closing also goes through Disconnect, which bumps the token, so this covers a closed
        // window too.
        if (attempt != connectAttempt)
        {
            return;
        }
        // Handle 0 is passed when there is no host control.
        var result = client.Start(EmbedMediaControl?.Handle ?? 0);
        // -2 参数无效、-3 超时：SDK 不报断开，这里按断开处理；其余失败经 ConnectStatus 报来
        if (result is -2 or -3)
        {
            OnMediaStreamDisconnected();
        }
    }

    private async Task ConnectVideoAsync(int attempt)
    {
        if (Phone.WebRtcNetAnalysis == null)
        {
            var api = await VLogic.WebRtcNetworkAnalysisNew(Phone);
            if (api?.IsSuccess == true)
            {
                Phone.WebRtcNetAnalysis = api.As();
            }
            if (attempt != connectAttempt || isClosed)
            {
                return;
            }
        }
        // An unusable address, e.g. an empty internetHttp, is treated as a disconnect.
        if (!Uri.TryCreate($"ws://{Phone.internetHttp}/businessChannel?cardIp={Phone.localIp}&token={Phone.cardToken}&type=video",
                UriKind.Absolute, out var signal))
        {
            OnMediaStreamDisconnected();
            return;
        }

        var player = new VVideo();
        video = player;
        var dispatcher = View.Dispatcher;
        var painted = false;
        // Every frame goes to Video_Rendered. Only the first frame of this player is sent to the
        // UI thread for OnFirstFramePainted.
        player.Rendered += frame =>
        {
            if (video != player) return;
            Video_Rendered(frame);
            if (painted) return;
            painted = true;
            dispatcher.InvokeAsync(() =>
            {
                if (video == player) OnFirstFramePainted();
            });
        };
        player.CodeReceived += (code, status) =>
        {
            if (video == player) Video_CodeReceived(code, status);
        };
        player.Disconnected += () => dispatcher.InvokeAsync(() =>
        {
            if (video == player) OnMediaStreamDisconnected();
        });
        player.StatsReceived += (roundTrip, w, h, fps) => dispatcher.InvokeAsync(() =>
        {
            if (video != player) return;
            RtcParams = new WebRtcParams
            {
                CurrentRoundTripTime = roundTrip,
                FrameWidth = w,
                FrameHeight = h,
                FramesPerSecond = fps,
                PreReceive = player.Bitrate,
            };
            WebRtcLatencyState(RtcParams);
        });

        // A new timer per attempt, stopped on disconnect or failure; its tick handles the
        // 10-second connect timeout.
        webRtcConnectTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        webRtcConnectTimer.Tick += WebConnecter_OverTime;
        webRtcConnectTimer.Start();
        player.Start(signal);
    }

    /// <summary>
    /// WebRTC 首帧后：清除错误、上报连接成功、开始到期检查
    /// </summary>
    private void ConnectSuccess()
    {
        isSwitching = false;
        ErrorVisibility = Visibility.Collapsed;
        ReportCardLinkLog(WebRtcNetAnalysis?.OutIpPort ?? "", webRtcStartConnectedTime, 0, 1, video?.LogMessage?.ToString() ?? "");
        // The tick handler is attached only while the timer is not running.
        if (!exceptTimer.IsEnabled)
        {
            exceptTimer.Tick += ExceptTimer_Tick;
            exceptTimer.Start();
        }
    }

    /// <summary>
    /// 连接断开或失败：显示错误；自动重连一次，仍失败则提示网络异常
    /// </summary>
    private void OnMediaStreamDisconnected()
    {
        // After close, nothing is shown, reported or reloaded.
        if (isClosed)
        {
            return;
        }
        isSwitching = false;
        statusTimer.Stop();
        streamStatusTimer.Stop();
        webRtcConnectTimer?.Stop();
        webRtcConnectTimer = null;
        IsLoading = false;
        WebRtcVisibility = Visibility.Collapsed;
        MediaHostVisibility = Visibility.Collapsed;
        ErrorVisibility = Visibility.Visible;
        ReportCardLinkLog(WebRtcNetAnalysis?.OutIpPort ?? "", webRtcStartConnectedTime, Phone.IsPaaS ? 1 : 0, 2,
            video?.LogMessage?.ToString() ?? mediaClient?.State.ToString() ?? "mount failed");
        // The first failure triggers one automatic reload. Once isReload is set, later failures
        // show the network toast.
        if (!isReload)
        {
            isReload = true;
            Reload();
            return;
        }
        ShowNetworkErrorToast();
    }

    /// <summary>
    /// 断开当前连接（不报断开）
    /// </summary>
    private void Disconnect()
    {
        // Bumping the token first makes pending async connects discard themselves.
        connectAttempt++;
        webRtcConnectTimer?.Stop();
        webRtcConnectTimer = null;
        statusTimer.Stop();
        streamStatusTimer.Stop();
        EmbedMediaControl = null;
        MediaHostVisibility = Visibility.Collapsed;
        WebRtcVisibility = Visibility.Collapsed;
        Writeable = null;
        // The field is cleared before Stop so callbacks raised during Stop fail the identity
        // check.
        var client = mediaClient;
        mediaClient = null;
        client?.Stop();
        client?.Dispose();
        var player = video;
        video = null;
        player?.Stop();
    }

    /// <summary>
    /// 移出已打开列表，恢复卡片
    /// </summary>
    private void Release()
    {
        // Pair removal deletes only entries still mapping to this window and VM, leaving a newer
        // registration for the same id alone.
        V.OpenedWindows.TryRemove(new KeyValuePair<long, Window>(Phone.id, View));
        V.OpenedVM.TryRemove(new KeyValuePair<long, VMediaChannelViewModel>(Phone.id, this));
        if (MultiWinMonitorViewModel.Self?.PhoneItemList.FirstOrDefault(IsRootPhone) is { } item)
        {
            item.IsOperating = false;
        }
        Closed?.Invoke();
    }

    /// <summary>
    /// 到期检查：云机到期后提示并关闭窗口
    /// </summary>
    private void ExceptTimer_Tick(object? sender, EventArgs e)
    {
        // Prefers the monitor list's model, falling back to this window's own.
        var phone = MultiWinMonitorViewModel.Self?.PhoneItemList.FirstOrDefault(IsRootPhoneItem)?.Phone ?? Phone;
        // Stays open when exceptTime is unparsable or still in the future.
        if (!DateTime.TryParse(phone.exceptTime, out var time) || time == DateTime.MinValue || (time - V.ServerTime).TotalSeconds > 0)
        {
            return;
        }
        exceptTimer.Stop();
        VToastBox.ShowWarning($"云手机[{phone.diskName}]已过期！");
        Close();
    }

    /// <summary>
    /// 按往返延迟显示网络状况
    /// </summary>
    private void WebRtcLatencyState(WebRtcParams p)
    {
        // For example, 150 ms shows orange. Anything from 999 ms up reads as a network error.
        var ms = (int)p.CurrentRoundTripTime;
        LatencyText = ms >= 999 ? "网络异常" : $"{ms}ms";
        LatencyColor = ms < 100 ? "#2ECC71" : ms < 300 ? "#FF9F1A" : "#FE5C5B";
    }

    private async void ReportCardLinkLog(string transferServerIp, DateTime linkTime, int linkWay, int plugFowStatus, string log)
    {
        // Reporting is optional and its failures are only logged, so connection handling never
        // depends on it.
        if (!V.CardLinkLogSwitch) return;
        try
        {
            var now = DateTime.Now;
            await VLogic.ReportCardLinkLog(new CardLinkLogModel
            {
                imageQuality = definitionItem?.Value.ToString() ?? "/",
                resourceId = Phone.resourceId,
                cardInfoId = Phone.id,
                userCardId = Phone.userCardId,
                transferServerIp = string.IsNullOrEmpty(transferServerIp) ? "/" : transferServerIp,
                linkStartTime = linkTime.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                linkEndTime = now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                linkWay = linkWay,
                plugFowStatus = plugFowStatus,
                logContent = log,
                timeConsuming = (int)(now - linkTime).TotalMilliseconds,
            });
        }
        catch (Exception e)
        {
            Log.Error(e, "VMediaChannelViewModel.ReportCardLinkLog");
        }
    }

    #endregion

    #region 画面

    /// <summary>
    /// 云机屏幕方向变化：status 为旋转序号（0、2 竖屏，1、3 横屏），source 为上报来源；
    /// 窗口方向没被用户转开时跟随画面
    /// </summary>
    private void ScreenEvent(int status, int source)
    {
        Log.Information("{0} ScreenEvent status={1} source={2}", Phone.diskName, status, source);
        // Must be read before the video direction changes. Status 1 or 3 means horizontal.
        var follow = currentWindowDirection == currentVideoDirection;
        currentVideoDirection = status % 2 == 1 ? VScreenDirection.Horizontal : VScreenDirection.Vertical;
        if (follow)
        {
            SetWindowDirection(currentVideoDirection);
        }
        WebRtcRotation2();
    }

    /// <summary>
    /// 旋转：窗口在横竖屏间切换，画面与窗口方向不同时转 270 度
    /// </summary>
    public void Rotate()
    {
        SetWindowDirection(currentWindowDirection == VScreenDirection.Vertical ? VScreenDirection.Horizontal : VScreenDirection.Vertical);
        WebRtcRotation2();
    }

    private void SetWindowDirection(VScreenDirection direction)
    {
        if (currentWindowDirection == direction)
        {
            return;
        }
        currentWindowDirection = direction;
        // Swaps the sides only for a normal, non-tiled window, e.g. 400×700 becomes 700×400.
        if (!IsTileMode && View.WindowState == WindowState.Normal)
        {
            (View.Width, View.Height) = (View.ActualHeight, View.ActualWidth);
        }
    }

    /// <summary>
    /// 最大化时画面等比显示，其余铺满（窗口已按画面比例）
    /// </summary>
    public void ApplyScale()
    {
        var uniform = View.WindowState == WindowState.Maximized;
        if (uniform)
        {
            mediaClient?.Uniform();
        }
        else
        {
            mediaClient?.Fill();
        }
        video?.SetScale(uniform);
    }

    /// <summary>
    /// 切换清晰度
    /// </summary>
    public void SetDefinition(VItemViewModel<int> item)
    {
        if (item == definitionItem)
        {
            return;
        }
        definitionItem = item;
        item.IsSelected = true;
        Definitions.ForEach(UnselectOtherDefinition);
        ApplyDefinition();
    }

    /// <summary>
    /// 应用清晰度：PaaS 改视频分辨率与帧率，WebRTC 改码率
    /// </summary>
    private void ApplyDefinition()
    {
        var kbps = definitionItem?.Value ?? 0;
        if (mediaClient == null)
        {
            BitRate(kbps);
            return;
        }
        // A rate not in the table yields a default tuple with Kbps 0, and the video size is left
        // unchanged.
        var level = DefinitionLevels.FirstOrDefault(x => x.Kbps == kbps);
        if (level.Kbps > 0)
        {
            mediaClient.VideoSize(level.Width, level.Height, level.Fps);
        }
    }

    /// <summary>
    /// 设置 WebRTC 码率（0 为播放器默认）
    /// </summary>
    private void BitRate(int kbps)
    {
        if (kbps > 0)
        {
            video?.SetBitrate(kbps);
        }
    }

    #endregion

    #region 按键、应用、剪贴板

    public void Home() => PressKey(3, x => x.Home());

    public void Back() => PressKey(4, x => x.Back());

    /// <summary>
    /// 多任务
    /// </summary>
    public void Switch() => PressKey(187, x => x.Switch());

    public void VolumeUp() => PressKey(24, x => x.VolumeUp());

    public void VolumeDown() => PressKey(25, x => x.VolumeDown());

    /// <summary>
    /// 键盘按键发往云机；没有对应 Android 键值的返回 false
    /// </summary>
    public bool KeyInput(Key key)
    {
        var code = AndroidKeyCode.GetKeyCode(key);
        // 0 means the key has no Android mapping, so the caller can handle it locally.
        if (code == 0)
        {
            return false;
        }
        PressKey(code, x =>
        {
            x.SendKeyCode(code, 0);
            x.SendKeyCode(code, 1);
        });
        return true;
    }

    /// <summary>
    /// 按键：同步操作中只有主控能按；PaaS 主控的操作由服务端同步，WebRTC 主控经同步通道发往全部同步设备
    /// </summary>
    private void PressKey(int keyCode, Action<PaaSMediaStream> paas)
    {
        if (!CanOperate())
        {
            return;
        }
        // A PaaS master sends locally and also queues a PaaS command (type 1 is a key). WebRTC
        // under sync does not send through the local player; the key goes only through the two
        // command queues.
        if (mediaClient != null)
        {
            paas(mediaClient);
            if (isMultiControl)
            {
                MultiWinMonitorViewModel.AddPaasCommand(1, keyCode);
            }
        }
        else if (isMultiControl)
        {
            MultiWinMonitorViewModel.AddWsCommand(new { type = "key", keyCode }.ToJson());
            MultiWinMonitorViewModel.AddPaasCommand(1, keyCode);
        }
        else
        {
            video?.SendKey(keyCode);
        }
    }

    /// <summary>
    /// 同步操作中的被控窗口不能操作
    /// </summary>
    private bool CanOperate()
    {
        if (isMultiControl && !IsMainSynchronize)
        {
            VToastBox.Show2(View, "同步操作中请在主控窗口操作", 60.0, 170.0);
            return false;
        }
        return true;
    }

    /// <summary>
    /// 摇一摇（仅 PaaS 云机）
    /// </summary>
    public void Shake()
    {
        if (!Phone.IsPaaS)
        {
            ShowUnsupportedToast2();
            return;
        }
        // Does nothing unless the PaaS stream is connected.
        if (mediaClient is not { State: PaaSMediaStreamState.Connected } || !CanOperate())
        {
            return;
        }
        mediaClient.Shake();
        ShowOperationSuccessToast2();
    }

    /// <summary>
    /// 把应用切到前台（仅 PaaS 云机）
    /// </summary>
    public void OpenApp(AppPackageModel app)
    {
        if (!Phone.IsPaaS)
        {
            ShowUnsupportedToast();
            return;
        }
        // PackageName2 is preferred when set.
        var name = app.PackageName2 ?? app.PackageName;
        if (mediaClient?.DisplayApp([name]) != true)
        {
            VToastBox.Show2(View, "打开应用失败", 60.0, 170.0, 2000, VToastState.Warning);
            return;
        }
        // Remembered so SendDisplayApp can bring it back after a reconnect.
        displayApp = name;
        ShowOperationSuccessToast();
    }

    /// <summary>
    /// 刷新应用列表，并把本窗口打开过的应用切回前台（重连后恢复）
    /// </summary>
    private void SendDisplayApp()
    {
        mediaClient?.GetAllAppList();
        if (displayApp != null)
        {
            mediaClient?.DisplayApp([displayApp]);
        }
    }

    /// <summary>
    /// 打开或关闭剪贴板
    /// </summary>
    public void ToggleClipboard()
    {
        if (clipboardView != null)
        {
            View.ClipboardHost.Content = null; // 移出界面即 ClipboardView_Closed
            return;
        }
        ClipboardViewModel = new ClipboardViewModel(this) { SyncOpDeviceCount = isMultiControl ? SyncedMonitors().Count : 1 };
        clipboardView = new ClipboardView(ClipboardViewModel);
        clipboardView.Unloaded += ClipboardView_Closed;
        View.ClipboardHost.Content = clipboardView;
        // Makes later window activations pull in newly copied local text.
        isReProduceText = true;
        ClipboardViewModel.Paste(false);
    }

    /// <summary>
    /// 窗口激活：剪贴板开着时带入本机剪贴板新复制的文本
    /// </summary>
    public void WindowActivated()
    {
        if (isReProduceText)
        {
            ClipboardViewModel?.Paste(true);
        }
    }

    /// <summary>
    /// 把文本粘贴到云机；同步操作时主控经同步通道发往全部同步设备
    /// </summary>
    public void SendClipboard(string text)
    {
        if (string.IsNullOrEmpty(text) || !CanOperate())
        {
            return;
        }
        if (mediaClient != null)
        {
            mediaClient.SendToClipboardAndExecutePaste(text);
        }
        else if (isMultiControl)
        {
            MultiWinMonitorViewModel.AddWsCommand(new { type = "paste", text }.ToJson());
        }
        else
        {
            video?.SendText(text);
        }
        // Type 3 carries text for synchronized devices. The send count is refreshed because the
        // synchronized set may have changed.
        if (isMultiControl)
        {
            MultiWinMonitorViewModel.AddPaasCommand(3, text: text);
            if (ClipboardViewModel != null) ClipboardViewModel.SyncOpDeviceCount = SyncedMonitors().Count;
        }
        VToastBox.Show2(View, "已发送到云机", 60.0, 170.0);
    }

    private static List<MachineMonitorItemViewModel> SyncedMonitors() =>
        MultiWinMonitorViewModel.Self?.PhoneSelectedList.Values.Where(x => x.IsSynchronize).ToList() ?? [];

    #endregion

    #region 同步操作、切换云机

    /// <summary>
    /// 成为同步主控后：窗口可操作，剪贴板发送数改为同步设备数
    /// </summary>
    public void Synchronized()
    {
        View.IsEnabled = true;
        if (ClipboardViewModel != null)
        {
            ClipboardViewModel.SyncOpDeviceCount = isMultiControl ? SyncedMonitors().Count : 1;
        }
        View.Focus();
    }

    /// <summary>
    /// WebRTC：暂停（true）或恢复本窗口直接向云机发送触控（同步操作时主控的操作经同步通道发出）
    /// </summary>
    public void SetPauseSendControl(bool pause)
    {
        video?.SetPauseSendControl(pause);
    }

    /// <summary>
    /// 切换到列表中的上一台（-1）或下一台（1）可用云机
    /// </summary>
    public async void SwitchPhone(int step)
    {
        // Cleared when the next connection succeeds or fails, or on an early return below.
        if (isSwitching)
        {
            return;
        }
        if (IsSynchronize)
        {
            VToastBox.Show2(View, "同步操作中不能切换设备", 60.0, 170.0);
            return;
        }
        isSwitching = true;
        var next = await NextPhoneAsync(step);
        if (next == null || isClosed)
        {
            isSwitching = false;
            if (next == null) VToastBox.Show2(View, "没有可切换的设备", 60.0, 170.0);
            return;
        }
        // Order matters: saving and Release use the old Phone.id and Closed callback, so both run
        // before Phone is replaced.
        SaveWindowData();
        Disconnect();
        Release();
        Phone = next;
        displayApp = null;
        AppList = [];
        V.OpenedWindows[next.id] = View;
        V.OpenedVM[next.id] = this;
        NameView();
        var item = MultiWinMonitorViewModel.Self?.PhoneItemList.FirstOrDefault(IsCurrentPhoneItem);
        var monitor = item?.MonitorIfCreated;
        if (item != null)
        {
            item.IsOperating = true;
        }
        monitor?.StopPreviewImage();
        // Replaces the callback; it runs at the next Release (close or another switch) to restore
        // this phone's preview.
        Closed = () =>
        {
            monitor?.SetMaster(null);
            monitor?.StartPreviewImage();
        };
        _ = ConnectAsync();
    }

    /// <summary>
    /// 按切换方向找下一台可用云机：跳过过期、计时云机无时长的（与卡片打开时同样检查并提示）
    /// </summary>
    private async Task<CloudPhoneModel?> NextPhoneAsync(int step)
    {
        var index = PhoneList.FindIndex(x => x.id == Phone.id);
        for (int i = 1; i < PhoneList.Count; i++)
        {
            // Wraps in both directions. For example, with 5 phones, index 0 and step -1, i=1 gives
            // ((−1 % 5) + 5) % 5 = 4. The loop visits each other phone once.
            var p = PhoneList[((index + step * i) % PhoneList.Count + PhoneList.Count) % PhoneList.Count];
            // Skips phones under repair, busy, overdue or already open in a window. The time check
            // runs last because it awaits.
            if (p.resourceStatus == 0 && p.businessStatus == 0 && !p.overdue && !V.OpenedWindows.ContainsKey(p.id)
                && await MachineMonitorItemViewModel.CheckTimeAsync(p))
            {
                return p;
            }
        }
        return null;
    }

    /// <summary>
    /// 窗口名按云机 ID（同步操作按它找窗口）
    /// </summary>
    private void NameView()
    {
        // Synchronized operation finds windows by this name, so it must follow Phone after a
        // switch.
        View.Name = $"Phone{Phone.id}";
    }

    #endregion
}
