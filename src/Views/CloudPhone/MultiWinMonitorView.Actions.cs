/*
 * Code-behind handlers for the multi-window monitor page that forward clicks, mouse and key events
 * to MultiWinMonitorViewModel. Small helpers read the sender's Tag or DataContext, so one handler
 * can serve many buttons or rows. OnGroup and OnPopupItem run an action only when the view model
 * and its target group or popup device both exist. Handlers that need the view model do nothing
 * when it is missing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalveLix.ViewModels.CloudPhone;
using ZalveLix.WindowViews;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// 多开窗页面：用户操作转给 ViewModel
/// </summary>
public partial class MultiWinMonitorView
{
    /// <summary>
    /// The sender must be a FrameworkElement whose Tag is a string, or the casts throw; several
    /// handlers pass the result to int.Parse, so those Tags must hold numbers.
    /// </summary>
    private static string TagOf(object sender) => (string)((FrameworkElement)sender).Tag;

    /// <summary>
    /// Returns null for a sender that is not an element or has a DataContext of another type, so
    /// callers can pattern-match.
    /// </summary>
    private static T? DataOf<T>(object sender) where T : class => (sender as FrameworkElement)?.DataContext as T;

    /// <summary>
    /// 以指定元素为来源的鼠标事件（菜单弹出位置以该元素为准）
    /// </summary>
    private static MouseButtonEventArgs WithSource(MouseButtonEventArgs e, FrameworkElement source)
        => new(e.MouseDevice, e.Timestamp, e.ChangedButton) { RoutedEvent = e.RoutedEvent, Source = source };

    /// <summary>
    /// 对按钮所在的分组执行操作
    /// </summary>
    private void OnGroup(object sender, Action<MultiWinMonitorViewModel, MultiWinMonitorGroupViewModel> action)
    {
        // The group comes from the clicked element's DataContext, such as a button inside a group
        // row.
        if (ViewModel is { } vm && DataOf<MultiWinMonitorGroupViewModel>(sender) is { } group)
        {
            action(vm, group);
        }
    }

    /// <summary>
    /// 对单台设备菜单的设备执行操作
    /// </summary>
    private void OnPopupItem(Action<MultiWinMonitorViewModel, PhoneItemViewModel> action)
    {
        // PopupViewModel is the device the single-device menu was opened for, so menu handlers act
        // on that device.
        if (ViewModel is { PopupViewModel: { } item } vm)
        {
            action(vm, item);
        }
    }

    #region 页面

    private void View_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MultiWinMonitorViewModel vm)
        {
            return;
        }
        // Wires drag-and-drop for the group list to the view model's drop handler.
        vm.PhoneListItemDropHandler.Attach(GroupList);
        // Takes keyboard focus so the KeyDown and KeyUp handlers on this view can receive keys.
        Focus();
        // 等页面记录好 View 之后再加载数据
        Dispatcher.InvokeAsync(vm.Loaded);
    }

    /// <summary>
    /// Unload and key events pass straight to the view model.
    /// </summary>
    private void View_Unloaded(object sender, RoutedEventArgs e) => ViewModel?.Unloaded();

    private void View_KeyDown(object sender, KeyEventArgs e) => ViewModel?.KeyDown(e);

    private void View_KeyUp(object sender, KeyEventArgs e) => ViewModel?.KeyUp(e);

    private void MainGrid_ShiftMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only left-button presses are forwarded for the Shift check.
        if (e.ChangedButton == MouseButton.Left)
        {
            ViewModel?.IsShiftState();
        }
    }

    #endregion

    #region 搜索、筛选、显示

    private void ExpandGroupPanel_Click(object sender, RoutedEventArgs e) => ViewModel?.ExpandGroupPanel();

    /// <summary>
    /// Each status filter button calls its own view model method with no arguments.
    /// </summary>
    private void Expiring_Click(object sender, RoutedEventArgs e) => ViewModel?.AllExpireSelectedState();

    private void Maintain_Click(object sender, RoutedEventArgs e) => ViewModel?.AllMaintainState();

    private void Fault_Click(object sender, RoutedEventArgs e) => ViewModel?.AllFaultSelectedState();

    private void MultipleSearch_Click(object sender, RoutedEventArgs e) => ViewModel?.OpenMultipleSearchWindow();

    private void ShowAll_Click(object sender, RoutedEventArgs e) => ViewModel?.ShowItems("all");

    private void ShowGroup_Click(object sender, RoutedEventArgs e) => ViewModel?.ShowItems("group");

    /// <summary>
    /// The order image is passed so the sort popup can be placed against it.
    /// </summary>
    private void Order_Click(object sender, RoutedEventArgs e) => ViewModel?.OpenListOrderPopup(OrderImage);

    /// <summary>
    /// The Tag holds the numeric sort option.
    /// </summary>
    private void PhoneListOrder_Click(object sender, RoutedEventArgs e) => ViewModel?.PhoneListOrder(int.Parse(TagOf(sender)));

    private void ViewMode_Click(object sender, RoutedEventArgs e) => ViewModel?.OpenViewModePopup();

    private void ViewSize_Click(object sender, RoutedEventArgs e) => ViewModel?.OpenViewSizePopup();

    /// <summary>
    /// The Tag holds a size mode string such as "100%"; the values GetItemViewSize recognises are
    /// listed in its table.
    /// </summary>
    private void ItemViewSize_Click(object sender, RoutedEventArgs e) => ViewModel?.ItemViewSizeChange(TagOf(sender));

    private void ScreenDirection_Click(object sender, RoutedEventArgs e) => ViewModel?.PhoneItemScreenDirectionChanged();

    private void Refresh_Click(object sender, RoutedEventArgs e) => ViewModel?.Refresh();

    private void RefreshData_Click(object sender, RoutedEventArgs e) => ViewModel?.RefreshData();

    #endregion

    #region 选择

    private void BatchMode_Click(object sender, RoutedEventArgs e) => ViewModel?.PhoneItemBatchMode();

    private void SelectAll_Click(object sender, RoutedEventArgs e) => ViewModel?.AllItemSelectedState();

    private void NChecked_Click(object sender, RoutedEventArgs e) => ViewModel?.InvertSelection();

    private void OpenMulti_Click(object sender, RoutedEventArgs e) => ViewModel?.OpenMulti();

    /// <summary>
    /// The Tag is parsed as an integer selection mode.
    /// </summary>
    private void MultiSelect_Click(object sender, RoutedEventArgs e) => ViewModel?.MultiSelect(int.Parse(TagOf(sender)));

    private void NoTips_Click(object sender, RoutedEventArgs e) => ViewModel?.NoTips();

    private void CloseNoTips_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel != null)
        {
            // Only hides the tip popup; unlike NoTips_Click it calls nothing on the view model.
            ViewModel.IsNoTipsPopup = false;
        }
    }

    #endregion

    #region 批量操作

    /// <summary>
    /// Mode 0 is the button mode, which turns sync operation on or off.
    /// </summary>
    private void SyncOperate_Click(object sender, RoutedEventArgs e) => ViewModel?.SyncOperate(0);

    private void BatchOp_Click(object sender, RoutedEventArgs e) => ViewModel?.OpenBatchOpPopup();

    private void FileTransfer_Click(object sender, RoutedEventArgs e) => ViewModel?.OpenFileTransferPopup();

    private void DeviceMgr_Click(object sender, RoutedEventArgs e) => ViewModel?.OpenBatchDeviceMgrPopup();

    /// <summary>
    /// Handled on MouseUp so the mouse event args reach the view model.
    /// </summary>
    private void BatchOpenWindow_MouseUp(object sender, MouseButtonEventArgs e) => ViewModel?.BatchOpenWindow(e);

    private void BatchCloseWindow_Click(object sender, RoutedEventArgs e) => ViewModel?.BatchCloseWindow();

    private void BatchReboot_Click(object sender, RoutedEventArgs e) => ViewModel?.BatchReboot();

    private void BatchRecovery_Click(object sender, RoutedEventArgs e) => ViewModel?.BatchRecovery();

    private void BatchCopyId_Click(object sender, RoutedEventArgs e) => ViewModel?.BatchCopyId();

    private void ScreenShot_Click(object sender, RoutedEventArgs e) => ViewModel?.BatchScreenShot();

    private void BatchStop_Click(object sender, RoutedEventArgs e) => ViewModel?.BatchStop();

    /// <summary>
    /// The Tag names which batch operation to run.
    /// </summary>
    private void BatchOperate_Click(object sender, RoutedEventArgs e) => ViewModel?.BatchOperate(TagOf(sender));

    /// <summary>
    /// BatchOpBorder is the element the group list is placed against.
    /// </summary>
    private void BatchMoveGroup_Click(object sender, RoutedEventArgs e) => ViewModel?.PhoneOpenGroupList(BatchOpBorder);

    /// <summary>
    /// The Tag is passed as the rename mode for the selected devices.
    /// </summary>
    private void BatchUpdateDiskName_Click(object sender, RoutedEventArgs e) => ViewModel?.BatchUpdateDiskName(TagOf(sender));

    private void PushApk_Click(object sender, RoutedEventArgs e) => ViewModel?.PushApk();

    private void PushFile_Click(object sender, RoutedEventArgs e) => ViewModel?.PushFile();

    private void DeviceAuth_Click(object sender, RoutedEventArgs e) => ViewModel?.ToDeviceAuth();

    private void DeviceChange_Click(object sender, RoutedEventArgs e) => ViewModel?.DeviceChange();

    private void DeviceTransfer_Click(object sender, RoutedEventArgs e) => ViewModel?.DeviceTransfer();

    #endregion

    #region 分组

    private void AddGroup_Click(object sender, RoutedEventArgs e) => ViewModel?.AddGroup();

    /// <summary>
    /// Passes the clicked group row to GroupStateChanged.
    /// </summary>
    private void Group_Click(object sender, RoutedEventArgs e) => OnGroup(sender, (vm, group) => vm.GroupStateChanged(group));

    private void GroupMenu_Click(object sender, RoutedEventArgs e)
    {
        // Copying the button's DataContext onto the menu lets the menu items' handlers find the
        // group through DataOf, and PlacementTarget places the menu at the button; the menu opens
        // on a left click.
        if (sender is Button { ContextMenu: { } menu } button)
        {
            menu.DataContext = button.DataContext;
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        }
    }

    private void UpdateGroupName_Click(object sender, RoutedEventArgs e) => OnGroup(sender, (vm, group) => vm.UpdateGroupName(group));

    private void RemoveGroup_Click(object sender, RoutedEventArgs e) => OnGroup(sender, (vm, group) => vm.RemoveGroup(group));

    private void GroupCopyId_Click(object sender, RoutedEventArgs e) => OnGroup(sender, (vm, group) => vm.BatchCopyId(group));

    /// <summary>
    /// The group comes from the menu's copied DataContext and the rename mode from the clicked
    /// item's Tag.
    /// </summary>
    private void GroupUpdateDiskName_Click(object sender, RoutedEventArgs e) => OnGroup(sender, (vm, group) => vm.BatchUpdateDiskName(group, TagOf(sender)));

    private void GroupTransfer_Click(object sender, RoutedEventArgs e) => OnGroup(sender, (vm, group) => vm.ToDeviceTransfer(group));

    private void MoveDeviceGroup_Click(object sender, RoutedEventArgs e) => OnGroup(sender, (vm, group) => vm.MoveDeviceGroup(group));

    private void GroupPhone_Click(object sender, RoutedEventArgs e)
    {
        if (DataOf<PhoneItemViewModel>(sender) is { } item)
        {
            ViewModel?.ItemMonitorVisibilityChanged(item);
        }
    }

    private void GroupPhone_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataOf<PhoneItemViewModel>(sender) is { } item)
        {
            // Passes the mouse event args, which carry the click count.
            ViewModel?.PhoneDoubleClickOpen(item, e);
        }
    }

    private void GroupPhone_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (DataOf<PhoneItemViewModel>(sender) is { } item)
        {
            // WithSource rebuilds the args with the row as Source so the menu opens at that row;
            // marking the event handled stops it from bubbling to outer handlers.
            ViewModel?.OpenSingleDevicePopup(item.Phone, WithSource(e, (FrameworkElement)sender));
            e.Handled = true;
        }
    }

    #endregion

    #region 单台设备

    private void Item_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Newly added items get no menu, and their event is left unhandled.
        if (DataOf<PhoneItemViewModel>(sender) is { } item && item.IsNewAdded != Visibility.Visible)
        {
            ViewModel?.OpenSingleDevicePopup(item, WithSource(e, (FrameworkElement)sender));
            e.Handled = true;
        }
    }

    /// <summary>
    /// The mouse event args go through so the view model sees how the menu entry was clicked.
    /// </summary>
    private void PhoneOpen_MouseUp(object sender, MouseButtonEventArgs e) => OnPopupItem((vm, item) => vm.PhoneOpen(item, e));

    private void PhoneCopyID_Click(object sender, RoutedEventArgs e) => OnPopupItem((vm, item) => vm.PhoneCopyID(item));

    private void PhoneRestart_Click(object sender, RoutedEventArgs e) => OnPopupItem((vm, item) => vm.PhoneRestart(item));

    private void PhoneReset_Click(object sender, RoutedEventArgs e) => OnPopupItem((vm, item) => vm.PhoneReset(item));

    private void PhoneUpdateName_Click(object sender, RoutedEventArgs e) => OnPopupItem((vm, item) => vm.PhoneUpdateName(item));

    private void PhoneMoveGroup_Click(object sender, RoutedEventArgs e)
    {
        // The group list is placed against the nearest Border around the single-device menu's
        // target; if either lookup returns null, nothing happens.
        if (ViewModel?.SingleDeviceTargetPopup is { } target && FindVisualAncestor<Border>(target) is { } menu)
        {
            OnPopupItem((vm, item) => vm.PhoneOpenGroupList(item, menu));
        }
    }

    private void PhoneChangeDevice_Click(object sender, RoutedEventArgs e) => OnPopupItem((vm, item) => vm.PhoneChangeDevice(item));

    private void PhoneAuthDevice_Click(object sender, RoutedEventArgs e) => OnPopupItem((vm, item) => vm.PhoneAuthDevice(item));

    private void PhoneInstallApk_Click(object sender, RoutedEventArgs e) => OnPopupItem((vm, item) => vm.PhoneInstallApk(item));

    /// <summary>
    /// Opens the parameter detail dialog directly and does not use the page view model.
    /// </summary>
    private void PhoneParameterDetail_Click(object sender, RoutedEventArgs e) => OnPopupItem((_, item) => PhoneParameterDetailViewModel.Show(item.Phone));

    private async void SyncAddDevice_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel?.PopupViewModel is not { } item)
        {
            return;
        }
        // The menu closes before the sync check, so it also closes when the warning is shown.
        ViewModel.IsSingleDevicePopup = false;
        // Adding a device requires sync operation to be on already.
        if (!ViewModel.SyncOperateSelected)
        {
            VToastBox.ShowWarning("请先开启同步操作");
            return;
        }
        // Passes the popup device's monitor, not the list item, to the sync session.
        await ViewModel.SyncAddDevice(item.Monitor);
    }

    #endregion
}
