/*
 * Wraps one CloudPhoneModel for the phone list. It derives display flags and a wait message from
 * the model's status codes, in the constructor and again in Refresh(CloudPhoneModel) when a new
 * model arrives. A MachineMonitorItemViewModel is created lazily on first access to Monitor and
 * reported through MonitorCreated. Most selection, visibility, sizing, refresh and stream members
 * forward to that monitor, so touching any of them creates it. ExceptTimeStr computes remaining
 * time on each read, and bindings see a new value only after OnExceptTimeStrChanged.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalveLix.Foundation.External;
using ZalveLix.Models;

namespace ZalveLix.ViewModels.CloudPhone;

/// <summary>
/// 云手机单个Item，同时按需创建 Monitor (MachineMonitorItemViewModel)
/// </summary>
public partial class PhoneItemViewModel : ViewModelBase
{
    /// <summary>
    /// Stays null until Monitor is first read. MonitorIfCreated returns it without forcing
    /// creation.
    /// </summary>
    private MachineMonitorItemViewModel? monitor;

    /// <summary>
    /// 机台数据模型
    /// </summary>
    [ObservableProperty]
    private CloudPhoneModel phone;

    [ObservableProperty]
    private string diskName;

    [ObservableProperty]
    private string reDiskName;

    [ObservableProperty]
    private int numberOrder;

    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty]
    private bool isMonitorVisible;

    [ObservableProperty]
    private bool isPhoneGet;
    [ObservableProperty]
    private bool isPhoneAuth;
    [ObservableProperty]
    private bool isPhoneRepair;
    [ObservableProperty]
    private bool isPhoneError;
    [ObservableProperty]
    private bool isResourceIdZero;
    [ObservableProperty]
    private bool isWaiting;
    [ObservableProperty]
    private bool isOperating;
    [ObservableProperty]
    private System.Windows.Visibility visible;

    /// <summary>
    /// 资源ID
    /// </summary>
    [ObservableProperty]
    private long resourceId;

    [ObservableProperty]
    private string waitText;
    
    // 构造函数，同步初始化轻量级属性
    public PhoneItemViewModel(CloudPhoneModel model)
    {
        // The constructor writes fields directly, so it raises no PropertyChanged.
        // Refresh(CloudPhoneModel) writes through the generated properties instead, so that
        // changes are notified.
        phone = model;
        diskName = model.diskName ?? "";
        reDiskName = ""; // 始终初始化为空
        // Both flags need phoneAuthStatus "1" and differ only by authPhone "1" or "0". Any other
        // authPhone leaves both false.
        isPhoneGet = model.authPhone == "1" && model.phoneAuthStatus == "1";
        isPhoneAuth = model.authPhone == "0" && model.phoneAuthStatus == "1";
        isPhoneRepair = model.resourceStatus == 1;
        isPhoneError = model.resourceStatus == 2;
        isResourceIdZero = model.resourceId == 0;
        // IsWaiting is true for exactly the business status codes that get a non-empty WaitText
        // below.
        isWaiting = model.businessStatus is 8 or 9 or 11 or 12;
        resourceId = model.resourceId;

        // 初始化 WaitText
        waitText = model.businessStatus switch
        {
            8 => "设备重启中\n预计需要1-3分钟",
            9 => "设备重置中\n预计需要1-3分钟",
            11 => "设备更换中\r\n数据迁移预计10-30分钟完成",
            12 => "设备故障\r\n数据迁移未完成",
            _ => ""
        };
    }

    /// <summary>
    /// 监视器 ViewModel 创建完成后的回调
    /// </summary>
    public System.Action<MachineMonitorItemViewModel>? MonitorCreated { get; set; }

    /// <summary>
    /// 按需创建的监视器 ViewModel
    /// </summary>
    public MachineMonitorItemViewModel Monitor
    {
        get
        {
            // Once created, the same monitor is returned on every later read, and MonitorCreated
            // is not raised again.
            if (monitor != null)
                return monitor;

            monitor = new MachineMonitorItemViewModel(this);
            // A handler assigned after the first Monitor read is never called for the existing
            // monitor. Such a handler can use MonitorIfCreated instead.
            MonitorCreated?.Invoke(monitor);
            return monitor;
        }
    }

    /// <summary>
    /// 仅获取已加载的 Monitor，不触发创建。
    /// </summary>
    public MachineMonitorItemViewModel? MonitorIfCreated => monitor;

    /// <summary>
    /// 兼容其他页面以获取 PhoneVM
    /// </summary>
    public PhoneItemViewModel PhoneVM => this;

    /// <summary>
    /// These wrappers read or write Monitor, so binding to them creates the monitor. They raise no
    /// PropertyChanged of their own.
    /// </summary>
    public bool Selected
    {
        get => Monitor.Selected;
        set => Monitor.Selected = value;
    }

    public bool IsSynchronize
    {
        get => Monitor.IsSynchronize;
        set => Monitor.IsSynchronize = value;
    }

    public bool IsSelectedMode
    {
        get => Monitor.IsSelectedMode;
        set => Monitor.IsSelectedMode = value;
    }

    public bool IsEnabled
    {
        get => Monitor.IsEnabled;
        set => Monitor.IsEnabled = value;
    }

    public Visibility IsNewAdded
    {
        get => Monitor.IsNewAdded;
        set => Monitor.IsNewAdded = value;
    }

    public Visibility ItemVisibility
    {
        get => Monitor.ItemVisibility;
        set => Monitor.ItemVisibility = value;
    }

    public int MountState
    {
        get => Monitor.MountState;
        set => Monitor.MountState = value;
    }

    public Visibility BusinessStatus11Button
    {
        get => Monitor.BusinessStatus11Button;
        set => Monitor.BusinessStatus11Button = value;
    }

    public Visibility BusinessStatus12Button
    {
        get => Monitor.BusinessStatus12Button;
        set => Monitor.BusinessStatus12Button = value;
    }

    /// <summary>
    /// 兼容其他页面以获取 MediaStreamClient
    /// </summary>
    public PaaSMediaStream? MediaStreamClient
    {
        get => Monitor.MediaStreamClient;
        set => Monitor.MediaStreamClient = value;
    }

    /// <summary>
    /// 批量尺寸/渲染配置：委托Monitor
    /// </summary>
    public void ConfigureSizeBatch(double width, double height, int fontSize, double bHeight, double bSize, double diskNameWidth, string viewSizeMode)
        => Monitor.ConfigureSizeBatch(width, height, fontSize, bHeight, bSize, diskNameWidth, viewSizeMode);

    /// <summary>
    /// 批量配置选择/模式：委托Monitor
    /// </summary>
    public void ConfigureSelectionBatch(bool isSelectedMode, bool enabled, bool selected)
        => Monitor.ConfigureSelectionBatch(isSelectedMode, enabled, selected);

    /// <summary>
    /// 刷新：委托Monitor
    /// </summary>
    public ValueTask Refresh(bool isForceRefresh)
        => Monitor.Refresh(isForceRefresh);

    /// <summary>
    /// Forwards to Monitor, creating it if it does not exist yet.
    /// </summary>
    public void IsOverdue()
        => Monitor.IsOverdue();

    public string ExceptTimeStr
    {
        get
        {
            // If neither time source yields a positive span, diff stays zero and the code falls
            // through to the expired or zero-hours text.
            var diff = TimeSpan.Zero;
            // residueTime is treated as seconds and takes priority. exceptTime is parsed only when
            // residueTime is not positive and validTime is positive.
            if (Phone.residueTime > 0)
            {
                diff = TimeSpan.FromSeconds(Phone.residueTime);
            }
            else if (Phone.validTime > 0)
            {
                // A failed parse leaves time at DateTime.MinValue, which the next check skips, so
                // diff stays zero.
                DateTime.TryParse(Phone.exceptTime, out var time);

                if (time != DateTime.MinValue)
                {
                    diff = time - V.ServerTime;
                }
            }

            var str = "";
            if (diff > TimeSpan.Zero)
            {
                // Card types 1 to 3 show whole hours including days. Example: 1 day 2 h 30 min
                // gives hours = 2 + 24 = 26, so the text is "26小时30分钟".
                if (Phone is { userCardType: 1 or 2 or 3 })
                {
                    if (diff.TotalHours > 0)
                    {
                        var hours = diff.Hours + diff.Days * 24;
                        return diff.Minutes <= 0 ? $"{str}{hours}小时" : $"{str}{hours}小时{diff.Minutes}分钟";
                    }
                    else if (diff.TotalMinutes > 0)
                    {
                        return $"{str}{diff.TotalMinutes}分钟";
                    }
                }
                else
                {
                    // Other card types show days and hours when at least a day remains, for
                    // example 3 days 5 h gives "3天5小时". Under a day they show hours and minutes,
                    // under an hour minutes, and under a minute seconds.
                    if (diff.Days >= 3)
                    {
                        return $"{str}{diff.Days}天{diff.Hours}小时";
                    }
                    else if (diff.Days > 0)
                    {
                        return $"{str}{diff.Days}天{diff.Hours}小时";
                    }
                    else if (diff.Hours > 0)
                    {
                        return $"{str}{diff.Hours}小时{diff.Minutes}分钟";
                    }
                    else if (diff.Minutes > 0)
                    {
                        return $"{str}{Math.Abs(diff.Minutes)}分钟";
                    }
                    else
                    {
                        return $"{str}{Math.Abs(diff.Seconds)}秒";
                    }
                }
            }

            // A non-positive span shows zero hours for card types 1 to 3, and the expired text for
            // all other types.
            if (Phone is { userCardType: 1 or 2 or 3 })
            {
                return "剩 0小时";
            }

            return "已过期";
        }
    }
    
    /// <summary>
    /// 触发ExceptTimeStr刷新通知
    /// </summary>
    public void OnExceptTimeStrChanged()
    {
        // ExceptTimeStr has no backing field, so this call is the only way its bindings learn that
        // the value changed.
        base.OnPropertyChanged(nameof(ExceptTimeStr));
    }
    
    /// <summary>
    /// 更新机台数据模型，替换 CloudPhoneModel 并通知所有 ObservableProperty 变化
    /// </summary>
    /// <param name="newModel">新的云手机数据模型</param>
    public void Refresh(CloudPhoneModel newModel)
    {
        // Each generated setter raises PropertyChanged only when its value actually differs.
        // ReDiskName is not touched here.
        Phone = newModel;
        DiskName = newModel.diskName ?? "";
        IsPhoneGet = newModel.authPhone == "1" && newModel.phoneAuthStatus == "1";
        IsPhoneAuth = newModel.authPhone == "0" && newModel.phoneAuthStatus == "1";
        IsPhoneRepair = newModel.resourceStatus == 1;
        IsPhoneError = newModel.resourceStatus == 2;
        IsResourceIdZero = newModel.resourceId == 0;
        IsWaiting = newModel.businessStatus is 8 or 9 or 11 or 12;
        ResourceId = newModel.resourceId;

        // Update WaitText based on the new state
        WaitText = newModel.businessStatus switch
        {
            8 => "设备重启中\n预计需要1-3分钟",
            9 => "设备重置中\n预计需要1-3分钟",
            11 => "设备更换中\r\n预计10-30分钟完成更换",
            12 => "设备故障\r\n数据迁移未完成",
            _ => ""
        };

        // This runs last because ExceptTimeStr reads the time fields of the Phone that was just
        // replaced.
        OnExceptTimeStrChanged();
    }
}
