/*
 * Forwards mouse actions on a device card to the MachineMonitorItemViewModel in DataContext. With
 * any other DataContext the as-cast gives null and every handler does nothing. The menu, switch,
 * cancel, retry and recovery actions pass the mouse event args on.
 */
using System.Windows.Input;
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// 卡片上的操作：转给 MachineMonitorItemViewModel
/// </summary>
public partial class MachineMonitorItemView
{
    private MachineMonitorItemViewModel? ItemViewModel => DataContext as MachineMonitorItemViewModel;

    private void Item_MouseEnter(object sender, MouseEventArgs e)
    {
        ItemViewModel?.MouseEnter();
    }

    private void Item_MouseLeave(object sender, MouseEventArgs e)
    {
        ItemViewModel?.MouseLeave();
    }

    /// <summary>
    /// 右键弹出设备菜单
    /// </summary>
    private void Item_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Right-click opens the menu only when IsNewAdded is not Visible; the More button below
        // has no such check.
        if (ItemViewModel is { } vm && vm.IsNewAdded != System.Windows.Visibility.Visible)
            vm.OpenSingleDevicePopup(e);
    }

    private void More_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ItemViewModel?.OpenSingleDevicePopup(e);
    }

    private void SwitchDevice_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ItemViewModel?.SwitchStreamWindowSync(e);
    }

    /// <summary>
    /// async void so the event handler can await the cancel call.
    /// </summary>
    private async void CancelChange_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (ItemViewModel is { } vm)
            await vm.CancelDeviceChange(e);
    }

    /// <summary>
    /// 更换失败：重新更换
    /// </summary>
    private void RetryChange_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Retry passes 2 and recovery passes 11 to the same method.
        ItemViewModel?.DeviceChangeOrRecovery(2, e);
    }

    /// <summary>
    /// 更换失败：恢复设备
    /// </summary>
    private void Recovery_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ItemViewModel?.DeviceChangeOrRecovery(11, e);
    }
}
