/*
 * Each card in a grid of cloud phones is backed by this view model, which takes its phone from
 * connecting to showing a live preview. The path runs Loaded, InitializeAsync, StartMountAsync,
 * IsMount2 and StartPreviewImage. Mounting fetches connection details from the connect API, from a
 * SQLite row up to an hour old, or by retrying the API. The preview then comes either from HTTP
 * image polling through HttpImage or from a PaaS media stream substream whose frames land in a
 * WriteableBitmap. MountState (0 mounted, 1 not mounted, 2 mounting), IsLoaded and
 * _previewLoopGeneration gate every async step. The static Semaphore and _loadingCount are shared
 * by all cards.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;
using SkiaSharp;
using ZalveLix.Business;
using ZalveLix.Common;
using ZalveLix.Foundation;
using ZalveLix.Foundation.Enums;
using ZalveLix.Foundation.External;
using ZalveLix.Models;
using ZalveLix.Views;
using ZalveLix.Views.CloudPhone;
using ZalveLix.WindowViews;
using WatsonWebsocket;


namespace ZalveLix.ViewModels.CloudPhone;

public partial class MachineMonitorItemViewModel : ViewModelBase
{
    /// <summary>
    /// 刷新失败时重试延迟，递增
    /// </summary>
    private static readonly int[] RetryDelaysMs = { 500, 1500 };

    /// <summary>
    /// 最大并发加载数（允许额外一批进入节流通道）
    /// </summary>
    private const int MaxConcurrentLoading = 3;

    /// <summary>
    /// 降级加载延迟下限（毫秒）
    /// </summary>
    private const int LoadDelayMinMs = 30;

    /// <summary>
    /// 降级加载延迟上限（毫秒）
    /// </summary>
    private const int LoadDelayMaxMs = 300;

    /// <summary>
    /// Shared by every card, it adds jitter to staggered loads: Random.Next(0, LoadDelayMinMs)
    /// yields 0 to 29 ms on top of the computed delay in Loaded.
    /// </summary>
    static readonly Random _loadDelayRandom = new();

    /// <summary>
    /// 当前等待信号量的楼层加载数
    /// </summary>
    static int _loadingCount;

    public Func<long, bool> OnDoubleClick;

    /// <summary>
    /// Called with the new selection state and this card, from ConfigureSelectionBatch and from
    /// OnSelectedChanged, only when the value actually changes.
    /// </summary>
    public Action<bool, MachineMonitorItemViewModel> PhoneSelectedChanged;

    /// <summary>
    /// This is static, so at most five cards run the mount request in StartMountAsync at once. It
    /// is taken after MountState becomes 2 and released in a finally block only if it was acquired.
    /// </summary>
    public static readonly SemaphoreSlim Semaphore = new(5);

    /// <summary>
    /// Covers the whole bitmap. It is rebuilt together with Writeable, and RenderCore compares its
    /// size with ImageWidth and ImageHeight to know when a new bitmap is needed.
    /// </summary>
    private Int32Rect dirtyRect;

    public long LastFetchOkTick;

    /// <summary>
    /// Environment.TickCount64 of the last frame that RenderFromSkBitmap accepted; frames skipped
    /// for missing data or the waiting overlay leave it unchanged.
    /// </summary>
    public long LastRenderOkTick;

    /// <summary>
    /// Reset to zero by Loaded and by every successful StartMountAsync, so a card that mounts or
    /// reappears starts its remount schedule afresh.
    /// </summary>
    internal long NextRemountTick;

    internal int RemountAttempts;

    /// <summary>
    /// A Bgra32 bitmap that the card view binds to. RenderCore replaces it whenever the incoming
    /// frame size differs, then copies pixels into its back buffer.
    /// </summary>
    [ObservableProperty] public WriteableBitmap writeable;

    [ObservableProperty] private PhoneItemViewModel phoneVM;

    [ObservableProperty] private double bHeight = 30;

    [ObservableProperty] private double bSize = 40;

    [ObservableProperty] private int fontSize;

    /// <summary>
    /// Rotation set by CalculateAngle. It is 90 when the frame's orientation disagrees with the
    /// card's aspect, otherwise 0.
    /// </summary>
    [ObservableProperty] private double angle;

    /// <summary>
    /// 90 for a horizontal card layout and 0 for a vertical one. SetMaster and SetScreenDirection
    /// read it to decide between the H and V master badges.
    /// </summary>
    [ObservableProperty] private double previewAngle;

    /// <summary>
    /// Set on the first frame RenderCore draws. Refresh and CheckStatus clear it so the old frame
    /// is hidden until a new one arrives.
    /// </summary>
    [ObservableProperty] private bool isRenderView;

    //最外层border状态
    [ObservableProperty] private bool selected;

    [ObservableProperty] private bool isEnabled = true;
    [ObservableProperty] private bool isSelectedMode;
    /// <summary>
    /// Hidden rather than Collapsed keeps the checkbox's layout space reserved, so cards don't
    /// shift when select mode toggles.
    /// </summary>
    [ObservableProperty] private Visibility checkedBoxVisibility = Visibility.Hidden;
    [ObservableProperty] private double diskNameWidth = 80;
    [ObservableProperty] private string expectedTime;
    [ObservableProperty] private string endTime;
    [ObservableProperty] private string deviceState;
    [ObservableProperty] private Visibility deviceState1Visibility = Visibility.Collapsed;
    [ObservableProperty] private Visibility deviceState2Visibility = Visibility.Collapsed;

    /// <summary>
    /// 切换设备按钮
    /// </summary>
    [ObservableProperty] private Visibility switchDeviceVisibility = Visibility.Collapsed;

    [ObservableProperty] private double switchDeviceFontSize = 16;
    [ObservableProperty] private Visibility itemVisibility;

    #region 主控静音横竖屏

    /// <summary>
    /// At most one of these four badges is visible, chosen by PreviewAngle and by whether this card
    /// is the main sync card. All four collapse when IsMasterAndNoMasterShow is false.
    /// </summary>
    [ObservableProperty] private Visibility isNoMasterH = Visibility.Collapsed;
    [ObservableProperty] private Visibility isMasterH = Visibility.Collapsed;
    [ObservableProperty] private Visibility isNoMasterV = Visibility.Collapsed;
    [ObservableProperty] private Visibility isMasterV = Visibility.Collapsed;

    #endregion

    // 横竖屏布局不同可以直接在xaml里进行绑定，减少property changed触发
    [ObservableProperty] private Orientation businessStatus12Orientation = Orientation.Vertical;
    [ObservableProperty] private Thickness businessStatus12Margin = new(0, 8, 0, 0);
    [ObservableProperty] private Visibility businessStatus12Button = Visibility.Collapsed;
    [ObservableProperty] private Visibility businessStatus11Button = Visibility.Collapsed;

    /// <summary>
    /// Visible marks a placeholder card. Loaded, InitializeAsync, Refresh and IsMount2 do nothing
    /// for it, and clicking it leads to the purchase flow instead.
    /// </summary>
    public Visibility IsNewAdded { get; set; } = Visibility.Collapsed;
    public string ViewSizeMode { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    /// <summary>
    /// When true, clicks and hovering route through MultiWinMonitorViewModel's main-sync selection
    /// instead of opening a separate window.
    /// </summary>
    public bool IsSynchronize { get; set; }
    public bool IsMasterAndNoMasterShow { get; set; }
    public Visibility IsNotNewAdded { get; set; }

    /// <summary>
    /// 是否已加载
    /// </summary>
    public bool IsLoaded { get; private set; }

    /// <summary>
    /// 挂载状态 0：成功 1：失败 2：挂载中
    /// </summary>
    public int MountState { get; set; } = 1;

    public long Id => PhoneVM.Phone.id;

    /// <summary>
    /// 1 when the decoded frame is portrait or square (width &lt;= height), 0 when it is wider, and
    /// -1 before any frame has arrived.
    /// </summary>
    public int ImageOrientation { get; set; } = -1;

    public int ImagePreOrientation { get; set; } = -1;

    /// <summary>
    /// Decoded pixel bytes of the latest PaaS frame. They are written on the UI thread together
    /// with ImageOrientation, ImageWidth and ImageHeight, so the four values always describe the
    /// same frame.
    /// </summary>
    public ArraySegment<byte> ImageBytes { get; set; }

    public int ImageWidth { get; set; }

    public int ImageHeight { get; set; }

    /// <summary>
    /// The HTTP preview URL including scale and quality. Refresh sets it to null, and
    /// GetPreviewImageArgs builds it again.
    /// </summary>
    public string ImageUrl { get; set; }

    public bool IsConnected { get; set; }

    public bool IsRendering { get; set; }

    public bool IsGettingScreenPic { get; set; }

    /// <summary>
    /// The PaaS stream client. PaaSIfCreate assigns it from PaaSMediaStream.Clients, which is keyed
    /// by userCardId, so cards and windows for the same phone share one client.
    /// </summary>
    public PaaSMediaStream MediaStreamClient { get; set; }

    public MachineMonitorItemViewModel(PhoneItemViewModel phoneVM)
    {
        // A card type of 1 counts as overdue once residueTime reaches 0; any other type counts
        // once validTime reaches 0. For example, type 1 with residueTime 0 is overdue, while type
        // 2 with validTime 5 is not.
        phoneVM.Phone.overdue = phoneVM.Phone.userCardType == 1
            ? phoneVM.Phone.residueTime <= 0
            : phoneVM.Phone.validTime <= 0;
        if (phoneVM.Phone.overdue)
        {
            // An overdue phone starts behind the waiting overlay. RenderFromSkBitmap skips frames
            // while IsWaiting is true, so no preview is drawn over it.
            phoneVM.IsWaiting = phoneVM.Phone.overdue;
            phoneVM.WaitText = "设备已过期";
        }

        // Only one of the two action buttons can show, because businessStatus is either 11, 12 or
        // neither. IsMaintenance recomputes the buttons later from the same rule.
        this.BusinessStatus11Button =
            phoneVM.Phone.businessStatus == 11 ? Visibility.Visible : Visibility.Collapsed;
        this.BusinessStatus12Button =
            phoneVM.Phone.businessStatus == 12 ? Visibility.Visible : Visibility.Collapsed;
        // Assigned last so that the generated PhoneVM setter raises its change notification only
        // after the phone's fields have been adjusted.
        PhoneVM = phoneVM;
    }

    public void ConfigureSizeBatch(double width, double height, int fontSize, double bHeight, double bSize,
        double diskNameWidth, string viewSizeMode)
    {
        // Width and Height are the fallback size for SizeChanged when no view is attached, so they
        // must be set before a size-dependent layout runs.
        Width = width;
        Height = height;
        ViewSizeMode = viewSizeMode;
        FontSize = fontSize;
        BHeight = bHeight;
        BSize = bSize;
        DiskNameWidth = diskNameWidth;
    }

    public void ConfigureSelectionBatch(bool isSelectedMode, bool enabled, bool selected)
    {
        // This writes the backing fields directly, so neither change notifications nor the
        // OnIsSelectedModeChanged and OnSelectedChanged hooks run. PhoneSelectedChanged is
        // therefore raised by hand, and only when the selection really changes.
        if (this.isSelectedMode != isSelectedMode)
        {
            this.isSelectedMode = isSelectedMode;
            checkedBoxVisibility = isSelectedMode ? Visibility.Visible : Visibility.Hidden;
        }

        isEnabled = enabled;
        if (this.selected != selected)
        {
            this.selected = selected;
            PhoneSelectedChanged?.Invoke(selected, this);
        }
    }

    /// <summary>
    /// Fires for every change made through the generated Selected setter, including the reset done
    /// by OnIsSelectedModeChanged.
    /// </summary>
    partial void OnSelectedChanged(bool value)
    {
        PhoneSelectedChanged?.Invoke(value, this);
    }

    partial void OnIsSelectedModeChanged(bool value)
    {
        if (value)
        {
            CheckedBoxVisibility = Visibility.Visible;
            return;
        }

        CheckedBoxVisibility = Visibility.Hidden;
        // Leaving select mode sets Selected to false. If it was true, OnSelectedChanged then
        // reports the deselection to PhoneSelectedChanged.
        Selected = value;
    }

    public async void Loaded()
    {
        // IsLoaded is set first so that the visibility checks in InitializeAsync and
        // StartMountAsync pass, and so that an Unloaded during the delay below can cancel the
        // load.
        IsLoaded = true;
        PreviewDiag.ResetDevice(Id);
        RemountAttempts = 0;
        NextRemountTick = 0;
        PreviewDiag.Info("生命周期", PhoneVM.DiskName,
            $"Loaded MountState={MountState} IsWaiting={PhoneVM.IsWaiting} ImageUrl={(string.IsNullOrWhiteSpace(ImageUrl) ? "<空>" : "有")} {PreviewDiag.Fields(PhoneVM.Phone)}");

        // Counts the loads in flight across all cards. The first three start at once; later ones
        // wait longer. For example, the 4th gets 30 + 1*20 = 50 ms, the 8th gets 60 + 5*20 = 160
        // ms, and the 16th would get 320 ms, capped at 300, each plus 0 to 29 ms of jitter.
        var cur = Interlocked.Increment(ref _loadingCount);
        try
        {
            if (cur > MaxConcurrentLoading)
            {
                var delay = Math.Min(
                    (cur <= MaxConcurrentLoading * 2 ? 30 : 60) + (cur - MaxConcurrentLoading) * 20,
                    LoadDelayMaxMs);
                await Task.Delay(delay + _loadDelayRandom.Next(0, LoadDelayMinMs));

                // The card may have scrolled out while it waited, and Unloaded clears IsLoaded.
                // Starting a mount for it then would waste a semaphore slot.
                if (!IsLoaded) return;
            }

            await InitializeAsync(false);
        }
        finally
        {
            // The decrement sits in finally, so early returns and exceptions still free the count.
            // Otherwise later cards would be delayed forever.
            Interlocked.Decrement(ref _loadingCount);
        }
    }

    public void Unloaded()
    {
        // A placeholder card never starts a preview, so it only clears the flag.
        if (IsNewAdded == Visibility.Visible)
        {
            IsLoaded = false;
            return;
        }

        PreviewDiag.Info("生命周期", PhoneVM.DiskName, $"Unloaded（离开可视区）MountState={MountState}");
        // StopPreviewImage skips its work when IsLoaded is false, so it must run before the flag
        // is cleared.
        StopPreviewImage();
        IsLoaded = false;
    }

    private async Task InitializeAsync(bool isForceRefresh)
    {
        try
        {
            var diagName = PhoneVM?.DiskName;
            PreviewDiag.Info("初始化", diagName,
                $"InitializeAsync 进入 isForceRefresh={isForceRefresh} MountState={MountState} IsLoaded={IsLoaded} previewImageUrl={(string.IsNullOrWhiteSpace(previewImageUrl) ? "<空>" : "有")}");
            // Placeholders and cards that are already off screen are skipped. Refresh relies on
            // this and, for hidden cards, leaves MountState at 1 so that the next Loaded does the
            // work.
            if (IsNewAdded == Visibility.Visible || IsLoaded == false)
            {
                PreviewDiag.Info("初始化", diagName, $"InitializeAsync 提前返回：IsNewAdded={IsNewAdded} IsLoaded={IsLoaded}");
                return;
            }

            // Refreshes the maintenance and fault labels and the action buttons before any mount
            // attempt, so a card in maintenance shows its state even if mounting fails.
            IsMaintenance();

            // 已有挂载结果且之前成功取过 URL → 快路径直接起预览
            if (MountState == 0 && IsLoaded && !string.IsNullOrWhiteSpace(previewImageUrl))
            {
                PreviewDiag.Info("初始化", diagName, "InitializeAsync 走快路径：已挂载且 URL 还在，直接 StartPreviewImage（不会刷新连接信息）");
                // No reconnect happens on this path. Refresh sets previewImageUrl to null
                // precisely so that it falls through to a real remount.
                StartPreviewImage();
                return;
            }

            // StartMountAsync returns at once when MountState is not 1. If another call is already
            // mounting (state 2), the wait below picks up its result instead.
            await StartMountAsync(isForceRefresh, false);

            // A false result means the state stayed 2 for five seconds. The preview is not
            // started, and the card keeps whatever state the mount ends in.
            if (!await WaitForMountStateChangeAsync(TimeSpan.FromSeconds(5)))
            {
                PreviewDiag.Info("初始化", diagName, "InitializeAsync 返回：等待挂载状态超时(5s)，不启动预览");
                Log.Warning("等待挂载状态超时 - DeviceId: {0}", PhoneVM?.Phone.id);
                return;
            }

            // IsLoaded is checked again because the card may have left view during the mount. A
            // finished but failed mount (state 1) ends here without a preview.
            if (MountState == 0 && IsLoaded)
            {
                StartPreviewImage();
                return;
            }

            PreviewDiag.Info("初始化", diagName,
                $"InitializeAsync 结束但未启动预览 MountState={MountState} IsLoaded={IsLoaded}");
        }
        catch (Exception e)
        {
            Log.Error(e, "Loaded 初始化失败");
        }
    }

    /// <summary>
    /// 等待挂载中状态结束（指数退避轮询）
    /// </summary>
    private async Task<bool> WaitForMountStateChangeAsync(TimeSpan timeout)
    {
        // When no mount is in progress, the current state is final, so the wait returns true at
        // once.
        if (MountState != 2) return true;

        using var tokenSource = new CancellationTokenSource(timeout);
        var token = tokenSource.Token;
        // The delays grow 50, 100, 200, 400, then stay at 500 ms, giving elapsed sums of 50, 150,
        // 350, 750, 1250 and so on. The counted elapsed time and the token, which fires after the
        // same timeout of wall time, both end the wait with false.
        var delay = 50;
        var maxDelay = 500;
        var elapsedTime = 0;
        try
        {
            while (MountState == 2)
            {
                if (elapsedTime >= timeout.TotalMilliseconds) return false;
                await Task.Delay(delay, token);
                elapsedTime += delay;
                delay = Math.Min(delay * 2, maxDelay);
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// 恢复设备时更换的图标
    /// </summary>
    public void IsMaintenance()
    {
        // resourceStatus 1 is maintenance and 2 is a fault. opStatus is set to 3 or 4 to match,
        // and the label text follows the same choice.
        if (PhoneVM.Phone.resourceStatus == 1 || PhoneVM.Phone.resourceStatus == 2)
        {
            DeviceState = PhoneVM.Phone.resourceStatus == 1 ? "设备维护中" : "设备故障";
            PhoneVM.Phone.opStatus = PhoneVM.Phone.resourceStatus == 1 ? 3 : 4;
            // Expects maintenanceEndTime to hold a date and a time separated by a space. The first
            // part goes into ExpectedTime and the second into EndTime.
            var time = PhoneVM.Phone.maintenanceEndTime.Split(' ');
            ExpectedTime = "预计" + time[0];
            EndTime = time[1] + "维护结束";
            // SizeChanged leads to MaintenanceScreenDirection, which hides the action buttons and
            // shows the maintenance label that fits the card's current orientation.
            SizeChanged();
        }
        else
        {
            // 隐藏maintenance状态
            this.DeviceState1Visibility = Visibility.Collapsed;
            this.DeviceState2Visibility = Visibility.Collapsed;

            // 设备恢复时刷新按钮可见性状态
            this.BusinessStatus11Button = PhoneVM.Phone.businessStatus == 11
                ? Visibility.Visible
                : Visibility.Collapsed;
            this.BusinessStatus12Button = PhoneVM.Phone.businessStatus == 12
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// 是否为横竖屏的
    /// </summary>
    /// <param name="direction"></param>
    private void MaintenanceScreenDirection(VScreenDirection direction)
    {
        // 当前不是维护/故障状态直接返回
        if ((PhoneVM.Phone.resourceStatus is not(1 or 2))) return;

        // 当前是维护/故障状态则把按钮隐藏掉
        this.BusinessStatus11Button = Visibility.Collapsed;
        this.BusinessStatus12Button = Visibility.Collapsed;

        // 判断横竖屏显示内容
        if (direction == VScreenDirection.Horizontal)
        {
            // Label 1 is the horizontal layout and label 2 the vertical one. Exactly one of them
            // is shown while the phone is in maintenance or fault.
            this.DeviceState1Visibility = Visibility.Visible;
            this.DeviceState2Visibility = Visibility.Collapsed;
        }
        else
        {
            this.DeviceState1Visibility = Visibility.Collapsed;
            this.DeviceState2Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// 鼠标进入
    /// </summary>
    public void MouseEnter()
    {
        // The switch button appears only in sync mode and never on the card that is already the
        // main sync device.
        if (IsSynchronize)
        {
            if (MultiWinMonitorViewModel.Self?.MainMonitorSyncVM != this)
            {
                this.SwitchDeviceVisibility = Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// 鼠标离开
    /// </summary>
    public void MouseLeave()
    {
        this.SwitchDeviceVisibility = Visibility.Collapsed;
    }

    /// <summary>
    /// 切换菜单
    /// </summary>
    public async void SwitchStreamWindowSync(MouseButtonEventArgs e)
    {
        // A placeholder card has no phone to open, so a click leads to the purchase flow.
        if (IsNewAdded == Visibility.Visible)
        {
            V.MainWindow.VM.ToBuy();
            return;
        }

        if (!IsSynchronize) return;

        // If this phone already has a window, the card becomes the main sync target. If not,
        // OpenStreamWindow runs its full checks, and in sync mode it also ends in SetMainSyncOp.
        if (V.OpenedWindows.TryGetValue(PhoneVM.Phone.id, out _))
        {
            MultiWinMonitorViewModel.Self?.SetMainSyncOp(this, true);
            e.Handled = true;
        }
        else
        {
            e.Handled = true;
            await OpenStreamWindow();
        }
    }

    /// <summary>
    /// 打开窗口
    /// </summary>
    public async void ClickOpenStreamWindow(MouseButtonEventArgs e)
    {
        // The event is marked handled before awaiting so that parent elements don't react to the
        // same click. The second argument reports whether the card view itself raised the event.
        e.Handled = true;
        await HandleClickOpenStreamWindow(e.ChangedButton, e.Source is MachineMonitorItemView);
    }

    public async void ExecutePrimaryClick()
    {
        // Acts like a left click made directly on the card view.
        await HandleClickOpenStreamWindow(MouseButton.Left, true);
    }

    /// <summary>
    /// 仅在需要挂载时执行云机挂载（Ticket 场景下跳过）
    /// </summary>
    private async ValueTask<bool> CloudPhoneMountCore(bool showToast, bool skipIfReady)
    {
        // With skipIfReady set, an existing PaaS client or a completed mount counts as mounted,
        // and no request is sent.
        if (skipIfReady && (this.MediaStreamClient != null || this.MountState == 0))
            return true;
        var response = await VLogic.GetRbd2(PhoneVM.Phone.id);
        if (response == null)
        {
            if (showToast)
            {
                // Toasts and link logs appear only when showToast is true, so GetCloudPhoneMount
                // fails silently while CloudPhoneMount reports to the user.
                this.ReportCardLinkLog(DateTime.Now, 5, 2, "http error");
                VToastBox.ShowWarning("[1011]网络异常，请稍后重试");
            }

            return false;
        }

        if (response.status != 0)
        {
            if (showToast)
            {
                this.ReportCardLinkLog(DateTime.Now, 4, 2, response.msg ?? "");
                VToastBox.ShowWarning("[5229]" + response.msg);
            }

            return false;
        }

        var rbdModel = response.As();
        if (rbdModel == null) return false;
        PreviewDiag.Info("挂载", PhoneVM.DiskName,
            "CloudPhoneMountCore(强制挂载) 成功 接口返回：" + PreviewDiag.Fields(rbdModel) +
            "；写回前本地：" + PreviewDiag.Fields(PhoneVM.Phone));
        // Copies the connection fields from the API result onto the shared phone model. The WebRTC
        // and PaaS setup below reads these new values.
        V.ObjectByCopy(PhoneVM.Phone, rbdModel);
        PreviewDiag.Info("挂载", PhoneVM.DiskName,
            "CloudPhoneMountCore 写回后本地：" + PreviewDiag.Fields(PhoneVM.Phone) + "，MountState 将置 0");
        if (PhoneVM.Phone.isWebrtc)
            await GetWebRtcNetworkAnalysisAsync();
        if (PhoneVM.Phone.IsPaaS)
            await PaaSIfCreate();
        var cpm = new CloudPhoneMountModel2
        {
            id = PhoneVM.Phone.id,
            model = PhoneVM.Phone.Json(),
            update_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
        };
        // The state is set to mounted before the SQLite write, so a slow insert doesn't hold back
        // callers that are waiting on MountState. The insert is still awaited, unlike the
        // fire-and-forget InsertModel used by IsMount2.
        MountState = 0;
        await VSQLite.InsertAsync(cpm);
        return true;
    }

    /// <summary>
    /// 执行云机挂载（不使用缓存）
    /// </summary>
    private ValueTask<bool> CloudPhoneMount()
    {
        // The forced, user-facing mount: it always calls the API and shows toasts on failure.
        return CloudPhoneMountCore(true, false);
    }

    public ValueTask<bool> GetCloudPhoneMount()
    {
        // The quiet variant: it returns true at once when a client exists or the card is already
        // mounted, and shows no toasts.
        return CloudPhoneMountCore(false, true);
    }

    //单设备弹窗
    public void OpenSingleDevicePopup(MouseButtonEventArgs e)
    {
        e.Handled = true;
        // The popup is only forwarded when the main window currently shows the multi-window
        // monitor; otherwise nothing happens.
        var monitorView = V.MainWindow.VM.ContentView as MultiWinMonitorView;

        monitorView?.ViewModel?.OpenSingleDevicePopup(PhoneVM, e);
    }

    /// <summary>
    /// 打开窗口
    /// </summary>
    private async Task OpenStreamWindow(bool forceNewWindow = false)
    {
        // The overload warning appears once per user. The flag is saved in user settings, so it
        // stays off after a restart.
        if (V.OpenedVM.Count >= 4 && !V.UserSettings.HasShownWindowOverloadWarning)
        {
            VMessageDialogViewModel.ShowDialogNoCancel(V.MainWindow, "资源警告",
                "当前打开的窗口过多，继续打开窗口可能会\n引起卡顿或程序崩溃", "确定");
            V.UserSettings.HasShownWindowOverloadWarning = true;
            V.UserSettings.Save();
        }

        if (V.OpenedWindows.TryGetValue(PhoneVM.Phone.id, out var existingWindow))
        {
            // The window is restored and activated on its own dispatcher thread. A minimized
            // window is first returned to Normal so that Activate brings it into view.
            existingWindow.Dispatcher.Invoke(() =>
            {
                if (existingWindow.WindowState == WindowState.Minimized)
                    existingWindow.WindowState = WindowState.Normal;
                existingWindow.Activate();
                existingWindow.Show();
            });
            return;
        }

        // 检查设备资源状态 Check device resource status
        if (this.PhoneVM.Phone.resourceStatus != 0)
        {
            // Any nonzero resourceStatus blocks opening. Status 1 reads as maintenance, and every
            // other value is reported as a fault.
            VToastBox.ShowWarning(PhoneVM.Phone.resourceStatus == 1 ? "设备维护中" : "设备故障");
            return;
        }

        // 检查业务状态 Check business status
        if (PhoneVM.Phone.businessStatus is 8 or 9)
        {
            VToastBox.ShowWarning(PhoneVM.Phone.businessStatus == 8 ? "设备重启中" : "设备恢复出厂中");
            return;
        }

        if (PhoneVM.Phone.businessStatus == 11)
        {
            VToastBox.ShowWarning("设备更换中");
            return;
        }

        // Business status 12 stops the open without a toast; the card shows its own status 12
        // button instead.
        if (PhoneVM.Phone.businessStatus == 12) return;

        // CheckTimeAsync shows its own toast when the phone has expired or has no time left, so
        // the caller only needs to stop.
        if (!await CheckTimeAsync(PhoneVM.Phone)) return;

        // In sync mode the card becomes the main sync device instead of opening its own window,
        // unless the caller forces a new window.
        if (IsSynchronize && !forceNewWindow)
        {
            MultiWinMonitorViewModel.Self?.SetMainSyncOp(this, true);
            return;
        }

        CreateStreamWindow(PhoneVM.Phone);
    }

    /// <summary>
    /// 检查云机是否过期、计时云机是否还有时长（不可用时提示）
    /// </summary>
    public static async Task<bool> CheckTimeAsync(CloudPhoneModel phone)
    {
        // Expiry is checked only when exceptTime parses to a real date. An empty or unparseable
        // value skips this check, and so does DateTime.MinValue.
        if (DateTime.TryParse(phone.exceptTime, out var _exceptTime)
            && _exceptTime != DateTime.MinValue)
        {
            // The comparison uses V.ServerTime, not the local clock. Any expiry at or before the
            // server time blocks the phone.
            if ((_exceptTime - V.ServerTime).TotalSeconds <= 0)
            {
                VToastBox.ShowWarning($"云手机[{phone.diskName}]已过期！");
                return false;
            }
        }

        if (phone.IsTimePhone)
        {
            // Time-metered phones need a live lookup of the remaining time. A data value of 0 or
            // less blocks opening even if the expiry date is still ahead.
            var residue = await Http.GetAsync<ApiResult>(
                $"{ApiUri.GetResidueTime}?userCardId={phone.id}", V.AuthorizationHeader);

            if (residue.As<int>("data") <= 0)
            {
                VToastBox.ShowWarning($"云手机[{phone.diskName}]没有可用时长！");
                return false;
            }
        }
        return true;
    }

    public void CreateStreamWindow(CloudPhoneModel phone, bool IsBatchOpenWindow = false)
    {
        try
        {
            // PhoneList is a snapshot of the monitor's ordered phones at creation time, or an
            // empty list when no monitor view model exists.
            var vm = new VMediaChannelViewModel(phone)
            {
                PhoneList = MultiWinMonitorViewModel.Self?.OrderPhoneList().Select(x => x.Phone).ToList() ?? new List<CloudPhoneModel>(),
                IsTileMode = IsBatchOpenWindow,
            };
            var view = new VMediaChannelView(vm);

            // The id is registered before the window is shown. If another window for the same
            // phone is already registered, the new view is dropped without being shown.
            if (!V.OpenedWindows.TryAdd(phone.id, view)) return;

            // Marks the phone as being operated in a window.
            PhoneVM.IsOperating = true;
            vm.IsSynchronize = IsSynchronize;

            // On close, the master badges are cleared and the card preview is restarted. A card
            // whose MountState is not 0 will still not fetch frames.
            vm.Closed = () =>
            {
                PreviewDiag.Info("关云机窗", PhoneVM.DiskName,
                    $"云机窗关闭 → 重启卡片预览 MountState={MountState}（注意 MountState!=0 时轮询闸仍是关的，重启也不会真的取图）" +
                    PreviewDiag.Fields(PhoneVM.Phone));
                SetMaster(null);
                StartPreviewImage();
            };

            // Batch opens skip VMediaChannelViewModel.Set, so tiled windows are not set up one by
            // one here.
            if (!IsBatchOpenWindow)
            {
                VMediaChannelViewModel.Set(view, vm.Phone.id, false);
            }
            view.Show();
        }
        catch (Exception e)
        {
            Log.Error(e, "创建流窗口失败");
            // The registration is removed on failure. A stale entry would otherwise make later
            // opens think the window already exists.
            V.OpenedWindows.TryRemove(phone.id, out _);
        }
    }

    public async ValueTask Refresh(bool isForceRefresh)
    {
        var diagName = PhoneVM?.DiskName;
        PreviewDiag.Info("刷新", diagName,
            $"Refresh 进入 isForceRefresh={isForceRefresh} IsLoaded={IsLoaded} MountState={MountState} IsWaiting={PhoneVM?.IsWaiting} {PreviewDiag.Fields(PhoneVM?.Phone)}");
        try
        {
            // The finally block runs on this return and on every other exit, so a loaded card
            // always gets StartPreviewImage once Refresh ends.
            if (IsNewAdded == Visibility.Visible)
                return;

            // The preview is stopped while IsLoaded is still true, because StopPreviewImage skips
            // its work for cards that are not loaded.
            StopPreviewImage();
            IsRenderView = false;

            // Forcing state 1 is what allows StartMountAsync to remount; with any other state it
            // returns without doing anything.
            MountState = 1;

            // Clearing previewImageUrl closes the InitializeAsync fast path, so the refresh really
            // fetches new connection data.
            previewImageUrl = null;
            ImageUrl = null;
            if (!IsLoaded)
            {
                // 卡片不在可视区：清掉过期 URL 并保持 MountState=1，
                // 回到可见时 Loaded() 会重新挂载 + 拼 URL + 启动预览。
                PreviewDiag.Info("刷新", diagName, "Refresh 提前返回：卡片不在可视区(IsLoaded=false)，已置 MountState=1 等下次 Loaded 重挂");
                return;
            }

            // Passes the force flag through, so a forced refresh skips the SQLite cache in
            // IsMount2.
            await InitializeAsync(isForceRefresh);
            return;

        }
        catch (Exception e) { PreviewDiag.Info("刷新", diagName, "Refresh 异常 " + e.GetType().Name + ": " + e.Message); Log.Error(e, "MachineMonitorItemViewModel.Refresh"); }
        finally
        {
            // Restarting here repeats the start for cards InitializeAsync has already begun. The
            // isPreviewLoop guard keeps the PaaS loop from running twice.
            if (IsLoaded)
                StartPreviewImage();
            PreviewDiag.Info("刷新", diagName,
                $"Refresh 结束 MountState={MountState} ImageUrl={(string.IsNullOrWhiteSpace(ImageUrl) ? "<空>" : PreviewDiag.SafeUrl(ImageUrl))} {PreviewDiag.Fields(PhoneVM?.Phone)}");
        }
    }

    private async ValueTask StartMountAsync(bool isForceRefresh, bool isJmp = false)
    {
        var diagName = PhoneVM?.DiskName;
        var acquired = false;
        try
        {
            // Overdue phones are never mounted, and their MountState is left as it is.
            if (PhoneVM == null || PhoneVM.Phone.overdue)
            {
                PreviewDiag.Info("挂载", diagName, "StartMountAsync 跳过：PhoneVM 为空或设备已过期");
                return;
            }

            // isJmp lets callers outside the visible-card lifecycle mount even when the card is
            // off screen; these are WebSocket commands, PaaS auth refresh and CheckStatus.
            if (isJmp == false && IsLoaded == false)
            {
                PreviewDiag.Info("挂载", diagName, "StartMountAsync 跳过：卡片不在可视区(IsLoaded=false)");
                return;
            }

            // Only state 1 proceeds. A card that is already mounted (0) or mounting (2) is left
            // alone, which keeps concurrent callers from sending duplicate requests.
            if (MountState != 1)
            {
                PreviewDiag.Info("挂载", diagName, $"StartMountAsync 跳过：MountState={MountState}（只有 ==1 才会重新挂载）isForceRefresh={isForceRefresh}");
                return;
            }

            // The state becomes mounting before waiting on the semaphore, so other callers see 2
            // and skip while this card is queued.
            MountState = 2;
            var swWait = Stopwatch.StartNew();
            // ConfigureAwait(false) lets the code after this point, including the IsMount2 call
            // and the PhoneVM.Refresh call, run on a thread-pool thread.
            await Semaphore.WaitAsync().ConfigureAwait(false);
            acquired = true;
            swWait.Stop();

            // The card may have scrolled out while queued. The state returns to 1 so that the next
            // Loaded can try again.
            if (isJmp == false && IsLoaded == false)
            {
                MountState = 1;
                PreviewDiag.Info("挂载", diagName, "StartMountAsync 中断：等信号量期间卡片已离开可视区");
                return;
            }

            PreviewDiag.Info("挂载", diagName, $"StartMountAsync 开始 isForceRefresh={isForceRefresh} isJmp={isJmp} 等信号量={swWait.ElapsedMilliseconds}ms");
            var swMount = Stopwatch.StartNew();
            var isMounted = await IsMount2(isForceRefresh).ConfigureAwait(false);
            // The result is reduced to two states: success gives 0, and any failure gives 1, so
            // the card can be retried.
            MountState = isMounted ? 0 : 1;
            swMount.Stop();
            PreviewDiag.Info("挂载", diagName, $"StartMountAsync 结束 结果MountState={MountState}（0=成功 1=失败）耗时={swMount.ElapsedMilliseconds}ms " + PreviewDiag.Fields(PhoneVM.Phone));
            // A successful mount clears the remount schedule and pushes the new phone data into
            // PhoneVM.
            if (MountState == 0)
            {
                RemountAttempts = 0;
                NextRemountTick = 0;
                PhoneVM.Refresh(PhoneVM.Phone);
            }
        }
        catch (Exception e)
        {
            // An exception must not leave the card stuck at 2, because StartMountAsync would then
            // never remount it and WaitForMountStateChangeAsync would wait for it.
            MountState = 1;
            PreviewDiag.Info("挂载", diagName, "StartMountAsync 异常 " + e.GetType().Name + ": " + e.Message);
            Log.Error(e, "ZalveLix.StartMountAsync");
        }
        finally
        {
            // The semaphore is released only when it was taken. An early return or an exception
            // thrown before WaitAsync completed would otherwise over-release the shared slot
            // count.
            if (acquired)
                Semaphore.Release();
        }
    }

    private async void DeleteMountInfo()
    {
        // Resets the card to not mounted and removes the cached SQLite row for this phone, so
        // IsMount2 can't reuse it.
        MountState = 1;
        await VSQLite.ExecuteNonQueryAsync($"delete from cloud_phone_mount2 where id = {PhoneVM.Phone.id}");
    }

    /// <summary>
    /// 发送 WebSocket 指令的统一方法，处理连接重试逻辑
    /// </summary>
    /// <param name="messageHandler">消息处理委托</param>
    /// <param name="commandJson">发送的 JSON 指令字符串</param>
    /// <param name="methodName">调用方法名，用于日志</param>
    private async Task<bool> ExecuteWebSocketCommand(
        Action<MessageReceivedEventArgs> messageHandler, string commandJson, string methodName)
    {
        // Returns true only once the command has been sent. The reply reaches messageHandler
        // later, on the WebSocket client's own event.
        if (PhoneVM == null) return false;
        try
        {
            // Forces a fresh mount, isJmp included, so hidden cards can still send commands.
            // Commands are only tried on a mounted card.
            if (this.MountState != 0)
            {
                await this.StartMountAsync(true, true);
            }

            if (this.MountState != 0) return false;
            var http_url = PhoneVM.Phone.internetHttp;
            var localIp = PhoneVM.Phone.localIp;
            var cardToken = PhoneVM.Phone.cardToken;
            // All three connection values are needed to build the business-channel URL, so a mount
            // that lacks any of them fails quietly.
            if (string.IsNullOrWhiteSpace(http_url) || string.IsNullOrWhiteSpace(localIp) ||
                string.IsNullOrWhiteSpace(cardToken)) return false;
            // A new client is made per attempt. Failures lead to a forced remount and the URL is
            // rebuilt from the new fields. Counting through the loop, attempts 1 to 3 each
            // remount, and a fourth failed connect returns false, so there are at most four
            // connects.
            int count = 1;
            WatsonWsClient command;
            while (true)
            {
                command = new WatsonWsClient(new Uri(
                    $"ws://{http_url}/businessChannel?cardIp={localIp}&token={cardToken}&type=business"));
                command.EnableStatistics = false;
                command.ConfigureOptions(options =>
                {
                    options.Proxy = null;
                    options.DangerousDeflateOptions = null;
                    options.UseDefaultCredentials = false;
                    options.KeepAliveInterval = TimeSpan.FromSeconds(2);
                });
                // The client disposes itself on the first message it receives. Each command
                // therefore receives exactly one reply, and later messages are not delivered.
                command.MessageReceived += (_, e) =>
                {
                    command.Dispose();
                    messageHandler(e);
                };
                await command.StartAsync();
                // A short pause gives the connection time to settle before Connected is checked.
                await Task.Delay(50);
                if (command.Connected) break;
                command.Dispose();
                if (count > 3) return false;
                count++;
                // State 1 is required here, otherwise StartMountAsync would skip the remount that
                // refreshes the token and address.
                this.MountState = 1;
                await this.StartMountAsync(true, true);
                http_url = PhoneVM.Phone.internetHttp;
                localIp = PhoneVM.Phone.localIp;
                cardToken = PhoneVM.Phone.cardToken;
            }

            // Sent on the connected client; no reply is awaited here.
            await command.SendAsync(commandJson);
            return true;
        }
        catch (Exception e)
        {
            Serilog.Log.Error(e, "MachineMonitorItemViewModel." + methodName);
            return false;
        }
    }

    public Task HuntAppList(string taskId, Action<object, MessageReceivedEventArgs> action)
    {
        var query = new
        {
            taskId,
            type = "huntAppList",
        };
        // The handler is adapted to the two-argument action, with a null sender.
        return ExecuteWebSocketCommand(
            e => action(null, e), query.ToJson(), nameof(HuntAppList));
    }

    /// <summary>
    /// 获取应用列表（统一入口，根据 MediaStreamClient 是否存在自动选择通道）
    /// </summary>
    public async Task<List<AppPackageModel>> GetAppListAsync(string taskId, int timeoutMs = 3000)
    {
        // Returns null rather than throwing when there is no phone, when the command could not be
        // sent or when the timeout passes.
        if (PhoneVM == null) return null;

        // 优先使用 PaaS 视频通道
        if (MediaStreamClient != null)
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the stream client's callback.
            var tcs = new TaskCompletionSource<List<AppPackageModel>>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Copies Label into AppName and PackageName2 into PackageName, so callers see the same
            // fields on both channels.
            Action<List<AppPackageModel>> callback = (apps) =>
            {
                apps.ForEach(x =>
                {
                    x.AppName = x.Label;
                    x.PackageName = x.PackageName2;
                });
                tcs.TrySetResult(apps);
            };

            // The callback is a single slot on the shared client. A later call on the same client
            // replaces it, and only the latest caller can receive the list.
            MediaStreamClient.CloudPhoneAppInfoListResult = callback;
            MediaStreamClient.GetAllAppList();

            // With the default 3000 ms, a list that arrives after three seconds is dropped and
            // null is returned. A late callback then only calls TrySetResult, which does nothing.
            var result = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));
            return result == tcs.Task ? await tcs.Task : null;
        }

        // 降级使用 WebSocket 业务通道
        var wsTcs = new TaskCompletionSource<List<AppPackageModel>>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Used when no PaaS client exists. The reply comes from the business WebSocket, which
        // answers only once because the client disposes after its first message.
        bool sent = await ExecuteWebSocketCommand(
            (e) =>
            {
                   var str = Encoding.UTF8.GetString(e.Data);
                   if ("huntAppList" == str.As<string>("type"))
                   {
                       wsTcs.TrySetResult(str.As<List<AppPackageModel>>("data"));
                   }
                   else
                   {
                       // Any reply whose type is not huntAppList ends the wait with null instead
                       // of waiting for the timeout.
                       wsTcs.TrySetResult(null);
                   }
               },
            new { taskId, type = "huntAppList" }.ToJson(), nameof(GetAppListAsync));

        if (!sent) return null;

        var wsResult = await Task.WhenAny(wsTcs.Task, Task.Delay(timeoutMs));
        return wsResult == wsTcs.Task ? await wsTcs.Task : null;
    }

    public Task ScreenShot()
    {
        var name = "213212";
        var query = new
        {
            type = "shortCat",
            data = new { cmd = "213212" },
        };
        return ExecuteWebSocketCommand(
        (e) =>
        {
            // Frames shorter than two bytes are ignored because the check below reads the second
            // byte.
            if (e.Data.Count < 2)
                return;

            if (e.MessageType == WebSocketMessageType.Binary)
            {
                // Only binary frames whose second byte is 10 go to SaveScreenShot, with the disk
                // name and the fixed name value.
                if (e.Data[1] == 10)
                    VVideoCommand.SaveScreenShot(e.Data, PhoneVM.DiskName, name);
            }
        },
        query.ToJson(), nameof(ScreenShot));
    }

    /// <summary>
    /// 开启预览小流
    /// </summary>
    public void StartPreviewImage()
    {
        if (PhoneVM.Phone.IsPaaS)
        {
            // PaaS previews run only for visible cards. The status and response callbacks are
            // attached to the shared client each time, so they point at this card.
            if (!IsLoaded) return;
            if (MediaStreamClient != null)
                MediaStreamClient.PreviewStatus = this.OnPaaSPreviewStatus;
            if (MediaStreamClient != null)
                MediaStreamClient.PreviewResponse = this.OnPaaSPreviewResponse;
            // Each ViewSizeMode has its own requested preview size and quality; unknown modes use
            // the 100% values. For "80%", the (int) cast below turns 251.99999999999997 into 251,
            // so the request is 251x448 at quality 45.
            var (scaleW, scaleH, quality) = ViewSizeMode switch
            {
                "200%" => (360d, 640d, 60),
                "100%" => (288d, 512d, 50),
                "80%" => (251.99999999999997, 448d, 45),
                "60%" => (216d, 384d, 40),
                "40%" => (180d, 320d, 35),
                "20%" => (144d, 256d, 30),
                _ => (288d, 512d, 50)
            };

            LoopCheckPreviewImage((int)scaleW, (int)scaleH, quality);
            return;
        }

        // hasArgs only feeds the diagnostic line. Registration with HttpImage happens in either
        // case.
        var hasArgs = GetPreviewImageArgs();
        PreviewDiag.Info("启动预览", PhoneVM.DiskName,
            $"StartPreviewImage(HTTP) 参数{(hasArgs ? "齐全" : "不齐")} MountState={MountState} IsLoaded={IsLoaded} IsWaiting={PhoneVM.IsWaiting} url={PreviewDiag.SafeUrl(ImageUrl)}");
        HttpImage.AddHttp(this);
    }

    /// <summary>
    /// Stops a second LoopCheckPreviewImage from running next to the first. It is cleared when the
    /// loop ends and by StopPreviewImage and the PaaS auth refresh.
    /// </summary>
    private bool isPreviewLoop;

    private async void LoopCheckPreviewImage(int w, int h, int q)
    {
        if (isPreviewLoop) return;
        // The loop records the generation it started with. Any StopPreviewImage or auth refresh
        // raises the counter and ends the loop on its next check.
        var myGen = _previewLoopGeneration;
        isPreviewLoop = true;
        isPreview = false;
        try
        {
            while (true)
            {
                // The loop stops once the stream reports that the preview is running (isPreview),
                // when the card leaves view or when a newer generation exists.
                if (_previewLoopGeneration != myGen || !IsLoaded || isPreview) break;
                // StartPreview is sent again every three seconds until OnPaaSPreviewStatus
                // confirms success, so a lost request recovers without outside help.
                MediaStreamClient?.StartPreview(w, h, q, 1);
                await Task.Delay(3000);
            }
        }
        catch { }
        finally { isPreviewLoop = false; }
    }

    private bool _previewArgsLoggedMissing;

    public bool GetPreviewImageArgs()
    {
        // All three fields are required to build the URL. A missing value returns false and leaves
        // any previous URL in place.
        if (string.IsNullOrWhiteSpace(PhoneVM.Phone.internetHttp) ||
            string.IsNullOrWhiteSpace(PhoneVM.Phone.localIp) ||
            string.IsNullOrWhiteSpace(PhoneVM.Phone.sn))
        {
            PreviewDiag.Change(Id, "args", "拼URL", PhoneVM.DiskName,
                $"失败:字段缺失 internetHttp={(string.IsNullOrWhiteSpace(PhoneVM.Phone.internetHttp) ? "空" : "有")} " +
                $"localIp={(string.IsNullOrWhiteSpace(PhoneVM.Phone.localIp) ? "空" : "有")} " +
                $"sn={(string.IsNullOrWhiteSpace(PhoneVM.Phone.sn) ? "空" : "有")}");
            // The missing-field error is logged once per streak; the flag resets only after the
            // arguments succeed again, so polling doesn't flood the log.
            if (!_previewArgsLoggedMissing)
            {
                _previewArgsLoggedMissing = true;
                Log.Error("{0}-{1}-{2}-{3}", PhoneVM.Phone.diskName, PhoneVM.Phone.internetHttp, PhoneVM.Phone.localIp, PhoneVM.Phone.sn);
            }
            return false;
        }

        // At least 16 characters are needed because the last 16 characters of sn become the AES
        // key below.
        if (PhoneVM.Phone.sn.Length < 16) { PreviewDiag.Change(Id, "args", "拼URL", PhoneVM.DiskName, $"失败:sn 长度不足16位 len={PhoneVM.Phone.sn.Length}"); return false; }
        _previewArgsLoggedMissing = false;

        // Chooses the scale and quality that the server is asked for. For example, "80%" gives
        // scale 0.35 and quality 70, and an unrecognised mode gives 0.4 and 80.
        var (scale, quality) = ViewSizeMode switch
        {
            "200%" => (0.5, 90),
            "100%" => (0.4, 80),
            "80%" => (0.35, 70),
            "60%" => (0.3, 60),
            "40%" => (0.25, 50),
            "20%" => (0.2, 40),
            _ => (0.4, 80)
        };

        var url = PhoneVM.Phone.internetHttp;
        var cardIp = PhoneVM.Phone.localIp;
        var endSn = PhoneVM.Phone.sn[^16..];
        // The token encrypts "sn|userCardId|millisecond timestamp" with AES in ECB mode and PKCS7
        // padding, using the UTF-8 bytes of sn's last 16 characters as the key. The current
        // timestamp makes each build produce a new token.
        var ticket = VAES.AesEncrypt(
            $"{PhoneVM.Phone.sn}|{PhoneVM.Phone.userCardId}|{V.MillisecondTimestampUTC1970}",
            Encoding.UTF8.GetBytes(endSn), null, CipherMode.ECB, PaddingMode.PKCS7);
        // previewImageUrl keeps only the base without scale and quality. InitializeAsync tests it
        // to decide whether the fast path is allowed.
        previewImageUrl = $"http://{url}/getPic?cardIp={cardIp}&token={HttpUtility.UrlEncode(ticket)}";
        // ImageUrl adds the size-dependent scale and quality to the base, so a size change only
        // needs this method to run again.
        ImageUrl = $"{previewImageUrl}&scale={scale}&quality={quality}";
        PreviewDiag.Change(Id, "args", "拼URL", PhoneVM.DiskName, $"成功 host={url} cardIp={cardIp} sn={PreviewDiag.Mask(PhoneVM.Phone.sn)} scale={scale} quality={quality}");
        return true;
    }

    /// <summary>
    /// Set by OnPaaSPreviewStatus when the stream reports that the preview is running. While true,
    /// LoopCheckPreviewImage stops sending StartPreview.
    /// </summary>
    private bool isPreview;

    /// <summary>
    /// 预览图轮询代数：每次停 PaaS 预览即 +1，已排队迟到的回调见代数不一致即丢弃（防刚切走的设备被改写）
    /// </summary>
    private int _previewLoopGeneration;

    /// <summary>
    /// name records the calling member for the diagnostic line. isRefsh true keeps the PaaS preview
    /// substream running and only resets local state.
    /// </summary>
    public void StopPreviewImage(bool isRefsh = false, [CallerMemberName] string name = null)
    {
        // A card that is not loaded is treated as already stopped. That is why Unloaded and
        // Refresh call this before clearing IsLoaded.
        if (IsLoaded == false)
        {
            PreviewDiag.Info("停止预览", PhoneVM.DiskName, "StopPreviewImage 被跳过(IsLoaded=false) 调用方=" + name);
            return;
        }

        PreviewDiag.Info("停止预览", PhoneVM.DiskName, $"StopPreviewImage 调用方={name} isRefsh={isRefsh} → 已从轮询集移除");
        if (isRefsh == false)
        {
            // 只关预览子流，保留 MediaStream 长连接
            MediaStreamClient?.StopPreview();
        }
        // 让已排队的 PaaS 预览回调失效：否则刚切走时迟到的回调会改写本行状态
        Interlocked.Increment(ref _previewLoopGeneration);
        // Clearing both flags lets the next StartPreviewImage start a new loop at once, without
        // waiting for the old loop to notice the generation change.
        isPreviewLoop = false;
        isPreview = false;
        // Removes the card from HTTP polling; PaaS cards are stopped through the stream client and
        // the generation counter instead.
        HttpImage.RemoveHttp(this);

        // 代次过期的换票流程若记录成失败，递增熔断计数，会误触 PaaS 熔断伤正常设备
        _previewAuthFailStreak = 0;
        Volatile.Write(ref _previewLastAuthRefreshTicks, 0);
    }

    // PaaS 预览图：instanceId 隔离（必须与 PaaSMediaStream.Clients Key 一致）+ 会话鉴权自愈
    private int _paasPreviewBusy = 0;          // 原子锁：同一时刻只处理一帧
    private string previewImageUrl;            // 预览图原始请求 URL
    private int _previewAuthRefreshing = 0;    // 单卡换票互斥：0=空闲，1=正在换

    private long _previewLastAuthRefreshTicks = 0; // 上次换票发起时间戳（Stopwatch.GetTimestamp）

    /// <summary>
    /// Thirty seconds, expressed in Stopwatch ticks so it can be compared directly with
    /// Stopwatch.GetTimestamp differences.
    /// </summary>
    private static readonly long PreviewAuthCoolDownTicks = Stopwatch.Frequency * 30;
    // 熔断：连续失败达阈值后停止重试，落到现有 MountState=1 失败态（避免死循环）
    private const int PreviewAuthFailMax = 3;
    /// <summary>
    /// Counts the auth refreshes made without a successful status in between. It is reset by a code
    /// 0 status and by StopPreviewImage.
    /// </summary>
    private int _previewAuthFailStreak = 0;
    private unsafe void OnPaaSPreviewResponse(IntPtr dataPtr, int len)
    {
        // Only one frame is handled at a time. Frames arriving while a decode is running are
        // dropped, not queued.
        if (Interlocked.CompareExchange(ref _paasPreviewBusy, 1, 0) != 0)
            return;
        // The generation is captured before the decode, so a frame decoded after the card was
        // stopped or switched is thrown away on the UI thread.
        var gen = _previewLoopGeneration;

        // 用 ArrayPool 租复用 byte[]：预览帧高频，原本每帧 new byte[len] 在大内存机上 GC 压力大
        byte[] pooled = null;

        try
        {
            // The frame is copied into a pooled array before returning, so the background decode
            // works on its own copy rather than on dataPtr. Rent may return a longer array, so the
            // decode is limited to length.
            pooled = ArrayPool<byte>.Shared.Rent(len);
            new ReadOnlySpan<byte>((void*)dataPtr, len).CopyTo(pooled);
            var buffer = pooled;
            // Ownership of the array passes to the task. Setting pooled to null keeps the catch
            // below from returning the same array a second time.
            pooled = null;
            int length = len;
            _ = Task.Run(() =>
            {
                try
                {
                    using var decoded = SKBitmap.Decode(new ReadOnlySpan<byte>(buffer, 0, length));
                    if (decoded == null) return;

                    var bytes = decoded.Bytes;
                    // 1 means portrait or square and 0 landscape. For example, a 288x512 frame
                    // gives 1 and a 512x288 frame gives 0.
                    var orientation = decoded.Width <= decoded.Height ? 1 : 0;
                    var w = decoded.Width;
                    var h = decoded.Height;
                    // Image fields and rendering change only on the UI thread, where WPF allows
                    // the WriteableBitmap to be used.
                    Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        // A stop or auth refresh between decode and dispatch raised the
                        // generation, so this late frame must not overwrite the card.
                        if (gen != _previewLoopGeneration) return;
                        ImageBytes = bytes;
                        ImageOrientation = orientation;
                        ImageWidth = w;
                        ImageHeight = h;
                        ImageRender(true);
                    });
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "PaaS PreviewResponse decode");
                }
                finally
                {
                    // The array is returned and the busy flag cleared in finally, so a failed
                    // decode still lets the next frame in.
                    ArrayPool<byte>.Shared.Return(buffer);
                    Interlocked.Exchange(ref _paasPreviewBusy, 0);
                }
            });
        }
        catch (Exception ex)
        {
            if (pooled != null)
                ArrayPool<byte>.Shared.Return(pooled);
            Interlocked.Exchange(ref _paasPreviewBusy, 0);
            Serilog.Log.Error(ex, "PaaS PreviewResponse");
        }
    }

    private void OnPaaSPreviewStatus(int previewState, int code, string msg)
    {
        if (code == 0)
        {
            // A code 0 status sets isPreview only when previewState is 0, which ends the
            // StartPreview retry loop.
            isPreview = previewState == 0;
            // 成功取到预览图 = 会话恢复，清零连续失败计数
            _previewAuthFailStreak = 0;
            return;
        }

        isPreview = false;

        // Only 401 leads to a session refresh; other error codes merely clear isPreview so the
        // loop keeps retrying.
        if (code != 401) return;

        // 可见卡片报 401 = instanceId / 网关会话失效，尝试换票重挂载（单卡 30s 防抖）
        if (!IsLoaded) return; // 已卸载/视口外则放弃，不重挂载
        // Fire-and-forget: the callback returns at once, and TryRefreshPaaSAuthAsync guards itself
        // against running twice.
        _ = TryRefreshPaaSAuthAsync(code, msg);
    }

    private async Task TryRefreshPaaSAuthAsync(int code, string msg)
    {
        // Single-flight per card. A 401 that arrives while a refresh is already running is
        // ignored.
        if (Interlocked.CompareExchange(ref _previewAuthRefreshing, 1, 0) != 0) return;
        try
        {
            var now = Stopwatch.GetTimestamp();
            var lastRefreshTicks = Volatile.Read(ref _previewLastAuthRefreshTicks);
            // Refreshes are at most 30 seconds apart. A 401 inside that window changes nothing,
            // and the timestamp is only updated for an attempt that goes ahead.
            if (now - lastRefreshTicks < PreviewAuthCoolDownTicks) return;
            Volatile.Write(ref _previewLastAuthRefreshTicks, now);

            // 失败计数自增，超阈值即熔断，不再无限重试
            if (++_previewAuthFailStreak > PreviewAuthFailMax)
            {
                Log.Warning("PaaS 预览图 {0} 熝断：{1}", code, PhoneVM.DiskName);
                // On the fourth refresh without a success in between, the card falls back to not
                // mounted and the retry loop stops. This ends the 401, remount, 401 cycle until
                // something else remounts the card.
                this.MountState = 1; // 置标记，停轮询，卡片落到现有失败态
                System.Threading.Interlocked.Increment(ref _previewLoopGeneration);
                this.isPreviewLoop = false;
                return;
            }
            // Before remounting, the generation is raised, the loop flags are cleared and the
            // substream is stopped, so callbacks from the old session can't write to the card.
            Log.Warning("PaaS 预览图 {0} 重连第 {1} 次：{2}", code, _previewAuthFailStreak, PhoneVM.DiskName);

            // 丢弃已排队的旧回调
            System.Threading.Interlocked.Increment(ref _previewLoopGeneration);
            this.isPreviewLoop = false;
            this.isPreview = false;

            // 停旧 PaaS 预览子流，保留原 MediaStreamClient 实例
            try { this.MediaStreamClient?.StopPreview(); } catch { }

            // 重换票 + 重挂载（挂载态置回 1 才会重新挂载），成功后重启预览
            this.MountState = 1;
            // Forces a new mount even for hidden cards (isJmp) so the phone gets a new token, and
            // PaaSIfCreate rebuilds the client if the instance changed.
            await this.StartMountAsync(true, true).ConfigureAwait(false);
            if (this.IsLoaded && this.MountState == 0)
            {
                // The code after ConfigureAwait(false) may run on a pool thread, so the preview
                // restart is sent back to the UI dispatcher.
                Application.Current.Dispatcher.Invoke(this.StartPreviewImage);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "TryRefreshPaaSAuthAsync");
        }
        finally
        {
            Interlocked.Exchange(ref _previewAuthRefreshing, 0);
        }
    }

    /// <summary>
    /// 将 SKBitmap 像素写入 Writeable 并刷新尺寸/角度字段。
    /// </summary>
    public unsafe void RenderFromSkBitmap(SKBitmap bitmap, bool isPaaS = false)
    {
        try
        {
            // No frame is drawn without a live bitmap or while the waiting overlay covers the
            // card, so status overlays stay on top.
            if (bitmap == null || bitmap.Handle == IntPtr.Zero || PhoneVM.IsWaiting)
            {
                if (PreviewDiag.Enabled) PreviewDiag.Change(Id, "render", "渲染", PhoneVM.DiskName, bitmap == null ? "跳过:还没有图像数据" : "跳过:等待遮罩中(IsWaiting=true)");
                return;
            }
            LastRenderOkTick = Environment.TickCount64;
            if (PreviewDiag.Enabled) PreviewDiag.Change(Id, "render", "渲染", PhoneVM.DiskName, $"正常渲染 {ImageWidth}x{ImageHeight} isPaaS={isPaaS}");
            RenderCore(bitmap.GetPixels().ToPointer(), bitmap.ByteCount, isPaaS);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "RenderFromSkBitmap");
        }
        finally
        {
            // IsRendering is cleared in every case, including skips and exceptions, so a new frame
            // can always be accepted.
            IsRendering = false;
        }
    }

    private unsafe void RenderCore(void* src, int byteCount, bool isPaaS)
    {
        // A null pointer or an empty buffer returns early, before the bitmap is created or
        // rotated.
        if ((nuint)src == 0 || byteCount <= 0)
            return;

        if (!IsRenderView)
            IsRenderView = true;

        // The bitmap is rebuilt only when the frame size changes. Equal-sized frames reuse it and
        // just overwrite the back buffer.
        if (Writeable == null || dirtyRect.Width != ImageWidth || dirtyRect.Height != ImageHeight)
        {
            Writeable = new WriteableBitmap(ImageWidth, ImageHeight, 96.0, 96.0,
                System.Windows.Media.PixelFormats.Bgra32, null);
            dirtyRect = new Int32Rect(0, 0, ImageWidth, ImageHeight);
        }

        // The angle is updated on every frame because a rotation inside the phone changes
        // ImageOrientation without changing the card layout.
        CalculateAngle(isPaaS);

        var target = Writeable;
        target.Lock();
        try
        {
            var bufferSize = target.BackBufferStride * target.PixelHeight;
            // The copy is capped at the back buffer size, so a source larger than stride times
            // height can't write past it. A smaller source leaves the rest of the buffer as it
            // was.
            Unsafe.CopyBlock((void*)target.BackBuffer, src, (uint)Math.Min(byteCount, bufferSize));
            target.AddDirtyRect(dirtyRect);
        }
        finally
        {
            target.Unlock();
        }
    }

    // 抽取到单独方法, 方便横竖屏状态变化与nextFrame方法都能执行
    private void CalculateAngle(bool isPaaS)
    {
        // Both sizes may be null when no view exists. The nullable > comparison is then false, and
        // the vertical branch is used.
        var (actualWidth, actualHeight) = (View?.ActualWidth, View?.ActualHeight);
        // Rotation happens when the frame and the card disagree. A landscape card with a portrait
        // frame (orientation 1) gets 90, a portrait card with a landscape frame (0) gets 90, and
        // matching shapes get 0.
        if (actualWidth > actualHeight)
        {
            Angle = ImageOrientation == 1 ? 90 : 0;
        }
        else
        {
            Angle = ImageOrientation == 0 ? 90 : 0;
        }
    }

    public void SizeChanged()
    {
        // Falls back to the configured Width and Height when no view is attached, so layout still
        // works before the card is shown.
        var (actualWidth, actualHeight) = (View?.ActualWidth ?? Width, View?.ActualHeight ?? Height);
        // Cards narrower than 158 get a smaller font so that the switch button text fits.
        SwitchDeviceFontSize = actualWidth < 158 ? 11 : 16;
        // A card counts as horizontal only when strictly wider than tall, so a square card uses
        // the vertical layout.
        this.SetScreenDirection(actualWidth > actualHeight ? VScreenDirection.Horizontal : VScreenDirection.Vertical);
    }

    /// <summary>
    /// 设置横竖布局时的变化
    /// </summary>
    /// <param name="direction"></param>
    private void SetScreenDirection(VScreenDirection direction)
    {
        // 同一列表控件复用 viewmodel 的场景下, 横竖屏下不同的状态需要主动设置回来, 并且保持依赖监听更新的状态
        BusinessStatus12Orientation = direction == VScreenDirection.Horizontal
            ? Orientation.Horizontal
            : Orientation.Vertical;
        BusinessStatus12Margin = direction == VScreenDirection.Horizontal
            ? new Thickness(8, 0, 0, 0)
            : new Thickness(0, 8, 0, 0);

        // PreviewAngle is set before the master badges below are chosen, because that choice reads
        // it.
        this.PreviewAngle = direction == VScreenDirection.Horizontal ? 90d : 0d;

        // 更改维护各个状态下的维护状态布局
        MaintenanceScreenDirection(direction);

        // Without an active sync session the master badges stay as they are, so SetMaster(null)
        // keeps them hidden.
        if (!IsMasterAndNoMasterShow)
            return;

        // MultiWinMonitorViewModel.Self is read without a null check here. This branch is reached
        // only after SetMaster(true or false) has enabled the badges.
        var isMain = MultiWinMonitorViewModel.Self.MainMonitorSyncVM == this;

        // All four badges are cleared first, so after a rotation only the badge for the new
        // orientation is visible.
        IsMasterV = Visibility.Collapsed;
        IsNoMasterV = Visibility.Collapsed;
        IsMasterH = Visibility.Collapsed;
        IsNoMasterH = Visibility.Collapsed;

        if (PreviewAngle == 0)
        {
            IsMasterV = isMain ? Visibility.Visible : Visibility.Collapsed;
            IsNoMasterV = isMain ? Visibility.Collapsed : Visibility.Visible;
        }
        else
        {
            IsMasterH = isMain ? Visibility.Visible : Visibility.Collapsed;
            IsNoMasterH = isMain ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public async Task CheckStatus()
    {
        try
        {
            // Asks the server for the phone's current state. Only a reply showing businessStatus 0
            // unlocks the card; anything else leaves it waiting.
            var result = await VLogic.GetPhoneObj(PhoneVM.Phone.userCardId);
            if (result.IsSuccess && result.As()?.businessStatus == 0)
            {
                PhoneVM.Phone.businessStatus = 0;
                PhoneVM.IsWaiting = false;
                IsRenderView = false;
                // State 1 is required so that the forced mount below really runs. isJmp lets it
                // run even when the card is hidden.
                MountState = 1;
                await this.StartMountAsync(isForceRefresh: true, isJmp: true);
                // A visible card restarts its preview. A hidden one only builds its URL so it is
                // ready when the card returns to view.
                if (IsLoaded)
                    StartPreviewImage();
                else
                    GetPreviewImageArgs();
            }
        }
        catch (Exception e)
        {
            Log.Error(e, "CheckStatus");
        }
    }

    /// <summary>挂载失败是否属于“设备正忙”（恢复出厂/重启中），应稍后 backoff 重试，别原地猛连</summary>
    private static bool IsDeviceBusyMessage(string msg) =>
        !string.IsNullOrWhiteSpace(msg) &&
        (msg.Contains("恢复出厂") || msg.Contains("重启中") || msg.Contains("重置中") || msg.Contains("初始化中"));

    /// <summary> 云机挂载,获取远程操作端口、流媒体端口、安全token(带重试+短缓存,解决断网恢复后挂载失败问题) </summary>
    /// <param name="isForceRefresh">是否强制刷新 isForceRefresh</param>
    private async ValueTask<bool> IsMount2(bool isForceRefresh)
    {
        // Placeholders and cards without a phone never mount, and StartMountAsync then records
        // state 1.
        if (PhoneVM == null || IsNewAdded == Visibility.Visible) return false;
        var diagName = PhoneVM.DiskName;
        try
        {
            PreviewDiag.Info("挂载", diagName,
                $"IsMount2 进入 isForceRefresh={isForceRefresh} businessStatus={PhoneVM.Phone.businessStatus} " +
                $"缓存分支条件={(!isForceRefresh && PhoneVM.Phone.businessStatus == 0 ? "满足" : "不满足")} MediaStreamClient={(MediaStreamClient == null ? "null" : "有")}");
            // 取缓存，设备重启后，换资源重启500错误可读取！
            if (!isForceRefresh && PhoneVM.Phone.businessStatus == 0 &&
                MediaStreamClient != null)
            {
                try
                {
                    // The cache is tried only when the refresh is not forced, the phone is in
                    // businessStatus 0 and a PaaS client already exists.
                    var row =
                        await VSQLite.SelectByPrimaryKeyAsync<CloudPhoneMountModel2>(PhoneVM.Phone.id.ToString());
                    // A cached row is used only while it is at most one hour old by local time. An
                    // unparseable update_date counts as stale.
                    if (row != null && !string.IsNullOrWhiteSpace(row.model) && DateTime.TryParse(row.update_date, out var updateTime) && (DateTime.Now - updateTime).TotalHours <= 1)
                    {
                        var phone = row.model.Json<CloudPhoneModel>();
                        // 比对资源实例，防止把其他资源的缓存串过来
                        if (phone?.resourceId != null && phone.resourceId == PhoneVM.Phone.resourceId)
                        {
                            // 使用数据库缓存数据
                            PhoneVM.Phone.internetHttp = phone.internetHttp;
                            // Only the connection and stream fields are copied from the cache;
                            // other phone fields such as status and timing keep their current
                            // values.
                            PhoneVM.Phone.internetHttps = phone.internetHttps;
                            PhoneVM.Phone.isWebrtc = phone.isWebrtc;
                            PhoneVM.Phone.internetIp = phone.internetIp;
                            PhoneVM.Phone.localIp = phone.localIp;
                            PhoneVM.Phone.internetBusinessPort = phone.internetBusinessPort;
                            PhoneVM.Phone.internetVideoPort = phone.internetVideoPort;
                            PhoneVM.Phone.cardToken = phone.cardToken;
                            PhoneVM.Phone.sn = phone.sn;
                            PhoneVM.Phone.factory = phone.factory;
                            PhoneVM.Phone.webrtcNetworkAnalysis = phone.webrtcNetworkAnalysis;
                            PhoneVM.Phone.webrtcSignalOuter = phone.webrtcSignalOuter;
                            PhoneVM.Phone.audioVideoVersionNumber = phone.audioVideoVersionNumber;
                            PhoneVM.Phone.paasConnectInfo = phone.paasConnectInfo;
                            PreviewDiag.Info("挂载", diagName,
                                "IsMount2 命中 SQLite 缓存（写入于 " + row.update_date + "，1 小时内有效）→ 直接返回成功，不请求 connect 接口。恢复后的字段：" +
                                PreviewDiag.Fields(PhoneVM.Phone));

                            // WebRTC analysis and the PaaS client are set up again for cached data
                            // too, so the client's instance matches the restored connection info.
                            if (PhoneVM.Phone.isWebrtc)
                                await GetWebRtcNetworkAnalysisAsync();
                            if (PhoneVM.Phone.IsPaaS)
                                await PaaSIfCreate();
                            // On a cache hit the connect API is not called, and the SQLite row is
                            // not rewritten, so its one-hour age keeps counting.
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "IsMount2 Read CloudPhoneMountModel2");
                }
            }

            // 网络时好时坏时重试；但“设备正忙”不重试（原地重试只会徒增请求），交给挂载推送接管
            int retryCount = 0;
            // With two retry delays the loop makes up to three calls. The first two failures wait
            // 500 ms and 1500 ms, and the third failure returns false.
            while (retryCount <= RetryDelaysMs.Length)
            {
                var swApi = Stopwatch.StartNew();
                // Reads connection info fresh from the connect API on each attempt. Cache reads
                // and their failures above don't prevent reaching here.
                var response = await VLogic.GetRbd2(PhoneVM.Phone.id);
                swApi.Stop();

                // A null response is treated as a network failure and retried with the same delay
                // schedule as API errors.
                if (response == null)
                {
                    PreviewDiag.Info("挂载", diagName, $"IsMount2 connect 第{retryCount + 1}/{RetryDelaysMs.Length + 1}次返回 null（网络异常）耗时={swApi.ElapsedMilliseconds}ms");
                    if (retryCount < RetryDelaysMs.Length)
                    {
                        await Task.Delay(RetryDelaysMs[retryCount]).ConfigureAwait(false);
                        retryCount++;
                        continue;
                    }
                    PreviewDiag.Info("挂载", diagName, "IsMount2 网络异常重试用尽 → 挂载失败(MountState 将=1)，等看门狗稍后重试");
                    return false;
                }

                if (response.status == 0)
                {
                    var rbdModel = response.As();
                    // Status 0 with empty data is treated as a final failure and not retried.
                    if (rbdModel == null) { PreviewDiag.Info("挂载", diagName, $"IsMount2 connect 第{retryCount + 1}次 status=0 但 data 为空 → 判失败"); return false; }
                    PreviewDiag.Info("挂载", diagName, $"IsMount2 connect 第{retryCount + 1}次成功 耗时={swApi.ElapsedMilliseconds}ms 接口返回：{PreviewDiag.Fields(rbdModel)}");
                    PreviewDiag.Info("挂载", diagName, "IsMount2 写回前本地：" + PreviewDiag.Fields(PhoneVM.Phone));
                    // The result is written onto the shared phone model in place, so PhoneVM and
                    // any open windows see the new token and addresses.
                    V.ObjectByCopy(PhoneVM.Phone, rbdModel);
                    PreviewDiag.Info("挂载", diagName, "IsMount2 写回后本地：" + PreviewDiag.Fields(PhoneVM.Phone));
                    // A non-PaaS phone can mount with no preview fields. MountState still becomes
                    // 0, and GetPreviewImageArgs will keep failing until something forces a
                    // remount.
                    if (!PhoneVM.Phone.IsPaaS && !PreviewDiag.HasPreviewFields(PhoneVM.Phone))
                        PreviewDiag.Info("挂载", diagName, "IsMount2 警告：挂载判定为成功(MountState 将=0)，但预览图三要素(sn/localIp/internetHttp)不齐全 → 轮询会一直拼不出 URL 且不会再刷新");
                    if (PhoneVM.Phone.isWebrtc)
                        await GetWebRtcNetworkAnalysisAsync();
                    if (PhoneVM.Phone.IsPaaS)
                        await PaaSIfCreate();

                    // The row is written in the background without being awaited. Later non-forced
                    // mounts can read it within the hour.
                    InsertModel(new CloudPhoneMountModel2()
                    {
                        id = PhoneVM.Phone.id,
                        model = PhoneVM.Phone.Json(),
                        update_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    });

                    return true;
                }
                else
                {
                    PreviewDiag.Info("挂载", diagName, $"IsMount2 connect 第{retryCount + 1}/{RetryDelaysMs.Length + 1}次失败 status={response.status} msg={response.msg} 耗时={swApi.ElapsedMilliseconds}ms");
                    // 设备忙（恢复出厂/重启中）：原地重试没意义，交给挂载推送或稍后 backoff，这里直接判失败
                    if (IsDeviceBusyMessage(response.msg))
                    {
                        PreviewDiag.Info("挂载", diagName, "IsMount2 识别为设备忙（恢复出厂/重启中）→ 不原地重试，交给推送或看门狗稍后重挂");
                        return false;
                    }
                    // After a retry the loop repeats with the next delay. When the delays are used
                    // up, the loop returns false here instead of leaving through the condition.
                    if (retryCount < RetryDelaysMs.Length)
                    {
                        await Task.Delay(RetryDelaysMs[retryCount]).ConfigureAwait(false);
                        retryCount++;
                    }
                    else
                    {
                        PreviewDiag.Info("挂载", diagName, "IsMount2 已达最大重试次数 → 挂载失败(MountState 将=1)，等看门狗稍后重试");
                        return false;
                    }
                }
            }

            // Not reached with the current delay table, because every attempt inside the loop
            // either continues or returns.
            return false;
        }
        catch (Exception e)
        {
            Log.Error(e, "IsMount2");
            return false;
        }
    }

    /// <summary>
    /// async void, so the caller continues at once and never sees the insert finish.
    /// </summary>
    private static async void InsertModel(CloudPhoneMountModel2 model)
    {
        await VSQLite.InsertAsync(model);
    }

    /// <summary>
    /// 设置是否是主窗口
    /// </summary>
    /// <param name="isMain"> true:主窗口 false:非主窗口 null:清除设置</param>
    public void SetMaster(bool? isMain)
    {
        // Null turns off the sync display. Clearing IsMasterAndNoMasterShow also makes
        // SetScreenDirection leave the badges hidden on later size changes.
        if (!isMain.HasValue)
        {
            IsMasterAndNoMasterShow = false;

            IsMasterV = Visibility.Collapsed;
            IsNoMasterV = Visibility.Collapsed;
            IsMasterH = Visibility.Collapsed;
            IsNoMasterH = Visibility.Collapsed;
        }
        else
        {
            // Only the badge matching the current PreviewAngle is set. SetScreenDirection swaps it
            // when the orientation changes later.
            IsMasterAndNoMasterShow = true;

            if (PreviewAngle == 0)
            {
                IsMasterV = isMain.Value ? Visibility.Visible : Visibility.Collapsed;
                IsNoMasterV = isMain.Value ? Visibility.Collapsed : Visibility.Visible;
            }
            else
            {
                IsMasterH = isMain.Value ? Visibility.Visible : Visibility.Collapsed;
                IsNoMasterH = isMain.Value ? Visibility.Collapsed : Visibility.Visible;
            }
        }
    }

    private async ValueTask GetWebRtcNetworkAnalysisAsync()
    {
        var response = await VLogic.WebRtcNetworkAnalysisNew(PhoneVM.Phone);
        // A failed analysis leaves the previous WebRtcNetAnalysis value untouched.
        if (response.IsSuccess)
        {
            PhoneVM.Phone.WebRtcNetAnalysis = response.As();
        }
    }

    public void IsOverdue()
    {
        // Clearing both statuses hides maintenance and business overlays, so only the expired
        // message remains, shown when the phone's overdue flag is set.
        this.PhoneVM.Phone.businessStatus = 0;
        this.PhoneVM.Phone.resourceStatus = 0;
        this.PhoneVM.WaitText = "设备已过期";
        this.PhoneVM.OnPropertyChanged();
        this.PhoneVM.IsWaiting = this.PhoneVM.Phone.overdue;
        this.BusinessStatus12Button = Visibility.Collapsed;
    }

    public async void ReportCardLinkLog(DateTime linkTime, int linkStatus, int plugFowStatus, string log)
    {
        // Nothing is sent unless the global link-log switch is on.
        if (!V.CardLinkLogSwitch) return;

        try
        {
            var timeNow = DateTime.Now;

            // timeConsuming is the time from linkTime to the moment of sending. For example, a
            // linkTime taken 250 ms earlier reports 250; callers passing DateTime.Now report about
            // 0.
            await VLogic.ReportCardLinkLog(new CardLinkLogModel()
            {
                imageQuality = "/",
                resourceId = PhoneVM.Phone.resourceId,
                cardInfoId = PhoneVM.Phone.id,
                userCardId = PhoneVM.Phone.id,
                transferServerIp = "/",
                linkStartTime = linkTime.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                linkEndTime = timeNow.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                linkWay = linkStatus,
                plugFowStatus = plugFowStatus,
                logContent = log,
                timeConsuming = (int)(timeNow - linkTime).TotalMilliseconds,
            });
        }
        catch (Exception e)
        {
            Log.Error(e, "ReportCardLinkLog");
        }
    }

    /// <summary>
    /// 云手机更换设备，failOperationType 2云手机更换设备失败 11云手机恢复失败
    /// </summary>
    public async void DeviceChangeOrRecovery(int failOperationType, MouseEventArgs e)
    {
        // The event is marked handled so that the card's own click handling doesn't also run.
        e.Handled = true;
        var commonTipsView = new DeviceChangeTipsView(new DeviceChangeTipsViewModel()
        {
            PhoneId = PhoneVM.Phone.userCardId,
            FailOperationType = failOperationType // 2云手机更换设备 11云手机恢复
        });
        // ShowDialog blocks until the user answers. Only a true result starts a forced refresh;
        // closing or cancelling leaves the card as it is.
        var dialogResult = VDialogPageView.ShowDialog(commonTipsView); //弹出重试窗口
        if (dialogResult is true)
        {
            // The forced refresh remounts without the cache, so the card picks up the phone's new
            // state after the change or recovery.
            await Refresh(true);
        }
    }

    /// <summary>
    /// 取消更换设备，弹出取消更换设备弹窗
    /// </summary>
    public async Task CancelDeviceChange(MouseEventArgs e)
    {
        e.Handled = true;
        var commonTipsView = new DeviceChangeCancelTipsView(new DeviceChangeCancelTipsViewModel()
        {
            PhoneId = PhoneVM.Phone.userCardId
        });
        // The dialog's result is not used, and the card is not refreshed here.
        VDialogPageView.ShowDialog(commonTipsView); //弹出取消更换窗口
    }

    private async ValueTask PaaSIfCreate()
    {
        // May be null when the connection info has no stream token. An existing client is then
        // kept as it is.
        var instanceId = PhoneVM.Phone.paasConnectInfo?.vclustersPaasStreamToken?.instanceId;
        // PaaSMediaStream.Clients 以 userCardId 为键复用客户端；
        // 同一设备的 instanceId 变化时，旧实例上的会话已失效，必须丢弃重建，否则新设备会沿用失效实例
        if (ZalveLix.Foundation.External.PaaSMediaStream.Clients.TryGetValue(PhoneVM.Phone.userCardId, out var existing))
        {
            // A client is rebuilt only when a non-empty new instanceId differs from the one the
            // existing client holds. An unchanged or missing id reuses the client.
            if (!string.IsNullOrWhiteSpace(instanceId) && existing.InstanceId != instanceId)
            {
                Log.Warning("[PaaS预览] PaaSIfCreate 检测到 instanceId 变化，重建客户端 name={name} oldIns={old} newIns={new}",
                    PhoneVM.DiskName, existing.InstanceId, instanceId);
                try { existing.Dispose(); }
                catch (Exception e) { Log.Error(e, "PaaSIfCreate: Dispose old client"); }
                // The old client is disposed first, and the new one replaces it in the shared
                // dictionary, so every card and window for this userCardId moves to the new
                // instance.
                MediaStreamClient = new PaaSMediaStream();
                ZalveLix.Foundation.External.PaaSMediaStream.Clients[PhoneVM.Phone.userCardId] = MediaStreamClient;
            }
            else
            {
                MediaStreamClient = existing;
            }
        }
        else
        {
            MediaStreamClient = new PaaSMediaStream();
            ZalveLix.Foundation.External.PaaSMediaStream.Clients[PhoneVM.Phone.userCardId] = MediaStreamClient;
        }
        // The client always receives the latest phone connection data, whether it is new or
        // reused, so a reused client also picks up a refreshed token.
        await MediaStreamClient.SetWebRtcInfo(PhoneVM.Phone);
    }
}
