/*
 * Swaps the page held in ContentView for the cloud phone monitor page or the device authorization
 * page. The renewal tip fields are observable properties for the view.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalveLix.ViewModels.CloudPhone;
using ZalveLix.Views.CloudPhone;

namespace ZalveLix.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// 续费提醒（有即将到期的设备时显示）
    /// </summary>
    [ObservableProperty]
    private Visibility isRenewalTip = Visibility.Collapsed;

    /// <summary>
    /// 即将到期的设备数量
    /// </summary>
    [ObservableProperty]
    private int renewalCount;

    /// <summary>
    /// 打开云手机多开窗页（已在该页时不重建）
    /// </summary>
    public void ToCloudPhone()
    {
        // Keeping the current page keeps its view model and state. A fresh
        // MultiWinMonitorViewModel is made only when switching from another page.
        if (ContentView is MultiWinMonitorView)
        {
            return;
        }
        ContentView = new MultiWinMonitorView { DataContext = new MultiWinMonitorViewModel() };
    }

    /// <summary>
    /// 打开设备授权页（Pages.CloudPhone.Auth.DefaultId 为默认选中的设备）
    /// </summary>
    public void ToDeviceAuth()
    {
        ContentView = new Pages.CloudPhone.Auth();
    }
}
