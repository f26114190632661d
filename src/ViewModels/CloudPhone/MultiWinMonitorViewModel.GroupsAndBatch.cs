/*
 * Group and batch commands for the multi-window cloud-phone monitor, run from single-device menus,
 * group headers and the batch toolbar. Most batch commands first pass the SelectTipsAndBatch gate,
 * then read PhoneSelectedList and look up cards in phoneItemMap or groupItemMap. Many destructive
 * commands stop early while SyncOperateSelected is on. After a server call succeeds, the command
 * either edits local card state directly or re-fetches through ReGetPhoneData, ReGetPhoneGroupList
 * or ReLoadData. MovePhoneList carries the phones chosen for a group move from the opening command
 * to MoveDeviceGroup.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using ZalveLix.Business;
using ZalveLix.Foundation;
using ZalveLix.Foundation.Extensions;
using ZalveLix.Models;
using ZalveLix.ViewModels.CloudPhone;
using ZalveLix.Views;
using ZalveLix.Views.CloudPhone;
using ZalveLix.WindowViews;

namespace ZalveLix.ViewModels.CloudPhone;

public partial class MultiWinMonitorViewModel : ViewModelBase
{
    /// <summary>
    /// 恢复出厂
    /// </summary>
    public async void PhoneReset(PhoneItemViewModel vm)
    {
        // The single-device popup closes before any check runs, so it is already gone when a toast
        // explains why the reset was refused.
        IsSingleDevicePopup = false;

        if (SyncOperateSelected)
        {
            VToastViewModel.Show("同步中，请关闭同步后在操作");
            return;
        }

        if (vm.Phone.businessStatus == 11)
        {
            VToastViewModel.Show("数据迁移中，请稍后再试");
            return;
        }

        if (vm.Phone.resourceStatus == 1)  // 规约：1=云机维护中（0=正常运行，2=故障维护）
        {
            // The end time is split on spaces and its first two pieces are joined with no
            // separator between them, so text like "A B" shows as "AB".
            var parts = vm.Phone.maintenanceEndTime.Split(' ');
            VToastViewModel.Show($"设备维护中，预计{parts[0]}{parts[1]}维护结束");
            return;
        }

        // Only an explicit true from the dialog continues. Cancel or close gives false or null and
        // returns.
        var r = VMessageDialogViewModel.ShowDialog("恢复出厂", "即将对你选择的1台云手机进行恢复出厂设置，将会\n清空云手机的所有数据，是否开始恢复");
        if (r != true)
        {
            return;
        }
        // The API takes a list of ids, and this call sends a one-element list.
        var apiResult = await VLogic.RestoreFactory([vm.Phone.id]);
        if (apiResult?.success == true)
        {
            VToastBox.ShowSuccess("恢复出厂成功");

            // 有事件：transfer [status != 3] / resetProgress / operate [status = 2] 推送
            // 仅作兜底：60 秒后若卡片仍未自动恢复，则按返回的最新字段刷新一次
            if (phoneItemMap != null && phoneItemMap.TryGetValue(vm.Phone.id, out var item))
            {

                // A bridge card is needed because the waiting overlay lives on item.PhoneVM. If
                // the id is not in phoneItemMap, the success toast is the only feedback.
                PreviewDiag.Info("恢复出厂", vm.DiskName, $"单机恢复出厂下发成功 → 置等待态 businessStatus=9、清空 sn（sn 清空后预览图 URL 就拼不出来了）。MountState={item.MountState} 挂载前字段：{PreviewDiag.Fields(vm.Phone)}");
                // The value from BeginRecoveryWait is kept and handed to RecoveryWaitFallbackAsync
                // after the delay, so the fallback can be tied to this particular wait.
                var epoch = BeginRecoveryWait(item.PhoneVM);
                item.PhoneVM.IsWaiting = true;
                item.PhoneVM.WaitText = "设备重置中\n预计需要1-3分钟";
                // Setting businessStatus to 9 and clearing sn puts the card into its waiting state
                // locally before any server push arrives.
                item.PhoneVM.Phone.businessStatus = 9;
                item.PhoneVM.Phone.sn = "";
                PreviewDiag.Info("恢复出厂", vm.DiskName, "60 秒后试挂一次；等待态保留给“操作完成”推送来清");
                // The delay does not block the UI thread because the method is async. During those
                // 60 seconds, pushes may already have reset the card.
                await Task.Delay(60000);
                // ★ 若期间已被推送复位（status 平/≤0 且等待态已清）就别再刷新，免得盖掉最新状态
                if (item.PhoneVM.Phone.businessStatus == 0 && !item.PhoneVM.IsWaiting)
                {
                    PreviewDiag.Info("恢复出厂", vm.DiskName, "60 秒到点：期间已被服务端推送复位过，跳过本次刷新");
                    return;
                }
                // ★ 只拉数据 + 试挂一次，等待态保留
                PreviewDiag.Info("恢复出厂", vm.DiskName, "60 秒到点：保留等待态，先试挂一次");
                // Refresh(false) re-fetches and tries one mount, but it leaves IsWaiting set. The
                // waiting flag stays for the completion push or the fallback to clear.
                await item.Refresh(false);
                await RecoveryWaitFallbackAsync(item, epoch);
            }
        }
        else if (apiResult?.status == 10001)
        {
            // Status 10001 gets its own message with the code appended. Every other failure shows
            // the server msg, or a generic text when there is none.
            VToastBox.ShowError($"该设备暂不支持当前操作{apiResult.status}");
        }
        else
        {
            VToastBox.ShowError(apiResult?.msg ?? "恢复出厂失败");
        }
    }

    /// <summary>
    /// 单个设备 - 移动到分组
    /// </summary>
    public void PhoneOpenGroupList(PhoneItemViewModel vm, Border menu)
    {
        MoveGroupTargetPopup = menu;
        // The single-device path clears and refills the existing MovePhoneList in place, so it
        // always holds exactly one phone.
        MovePhoneList.Clear();
        MovePhoneList.Add(vm.Phone);
        GroupHorizontalOffset = 155; // 菜单开始位置-分组菜单宽度
        GroupVerticalOffset = 34;
        IsMoveGroupPopup = true;
    }

    /// <summary>
    /// 批量设备 - 移动到分组
    /// </summary>
    public void PhoneOpenGroupList(Border menu)
    {
        // SelectTipsAndBatch returns false when the batch action should not go ahead, and this
        // command then does nothing.
        if (!SelectTipsAndBatch())
        {
            return;
        }

        MoveGroupTargetPopup = menu;
        GroupHorizontalOffset = 132; // 菜单开始位置-分组菜单宽度
        GroupVerticalOffset = 30;
        // The batch path builds a new list from every selected card. The popup offsets differ from
        // the single-device menu so the list lines up with the batch menu.
        MovePhoneList = PhoneSelectedList.Values.Select(x => x.PhoneVM.Phone).ToList();
        IsMoveGroupPopup = true;
    }

    /// <summary>
    /// 移动到分组
    /// </summary>
    public async void MoveDeviceGroup(MultiWinMonitorGroupViewModel vm)
    {
        // All three popups close first, so the UI is cleared even if the move is skipped or fails.
        IsSingleDevicePopup = false;
        IsMoveGroupPopup = false;
        BatchOpPopup = false;
        if (MovePhoneList.Count == 0)
        {
            return;
        }

        if (SyncOperateSelected)
        {
            VToastViewModel.Show("同步中，请关闭同步后在操作");
            return;
        }

        // One request moves every phone in MovePhoneList to vm.GroupId. It sends only ids, so the
        // server decides membership.
        var apiResult = await VLogic.MoveMultiWindowMonitorGroupData(vm.GroupId, MovePhoneList.Select(x => x.id).ToList());
        if (apiResult == null || !apiResult.IsSuccess)
        {
            VToastViewModel.Show($"移动到分组【{vm.GroupName}】失败！{Environment.NewLine}{apiResult?.msg}");
            return;
        }

        VToastViewModel.Show($"移动到分组【{vm.GroupName}】成功！");

        // 本地立即更新：从原分组移除，加入新分组
        MovePhoneList.ForEach(x =>
        {
            // The lookup uses the phone's old groupId, so it must run before groupId is
            // overwritten below. Otherwise the card would be searched for in the target group.
            if (groupItemMap.TryGetValue(x.groupId, out var oldGroup))
            {
                var itemInList = oldGroup.UserCards.FirstOrDefault(y => y.Phone.id == x.id);
                if (itemInList != null) oldGroup.UserCards.Remove(itemInList);
                var itemInMap = oldGroup.UserCards.FirstOrDefault(y => y.Phone.id == x.id);
                if (itemInMap != null) oldGroup.UserCards.Remove(itemInMap);
            }
            x.groupId = vm.GroupId;
            x.groupName = vm.GroupName;
            // Moved phones are taken out of the selection and their cards are unticked, so a later
            // batch action will not act on them again.
            PhoneSelectedList.TryRemove(x.id, out _);
            if (phoneItemMap != null && phoneItemMap.TryGetValue(x.id, out var item))
                item.Selected = false;
        });
        // Clearing the list means a repeated MoveDeviceGroup call returns at the empty-list check.
        MovePhoneList.Clear();

        // 服务端已在事务内更新，重新拉取以保持全局列表准确
        await ReGetPhoneData();
        // The count is read again after the refetch, so the badge matches the selection with the
        // moved phones removed.
        SelectedItemCount = PhoneSelectedList.Count;
    }

    /// <summary>
    /// 删除部分
    /// </summary>
    public async void RemoveGroup(MultiWinMonitorGroupViewModel model)
    {
        // The prompt is built from Run pieces so that only the word for "delete" appears in red.
        var r = VMessageDialogViewModel.ShowDialog("移除分组",
            [
                new Run("是否要"),
                new Run("删除")
                {
                    Foreground = "#FE5C5B".Brush()
                },
                new Run("这个分组"),
            ]);
        if (r != true)
        {
            return;
        }
        var apiResult = await VLogic.DelMultiWindowMonitorGroupOp(model.GroupId);
        if (apiResult != null && apiResult.IsSuccess)
        {
            // On success the whole view is reloaded instead of patching one group, so cards from
            // the deleted group appear wherever the reload puts them.
            ReLoadData();
            VToastBox.ShowSuccess("移除成功");
        }
        else
        {
            VToastBox.ShowError(apiResult?.msg ?? "移除失败");
        }
    }

    /// <summary>
    /// 新建分组
    /// </summary>
    public async void AddGroup()
    {
        // Only a true result from the edit dialog triggers a reload of the group list. Cancelling
        // leaves the list untouched.
        var result = VDialogPageView.ShowDialog(new EditGroupView(new EditGroupViewModel()
        {
            Title = "添加分组",
        }));
        if (result == true)
        {
            await ReGetPhoneGroupList();
        }
    }

    /// <summary>
    /// 修改分组名称
    /// </summary>
    public void UpdateGroupName(MultiWinMonitorGroupViewModel model)
    {
        // The dialog receives the group model itself, and its result is not used here. Any rename
        // has to go through that model.
        VDialogPageView.ShowDialog(new EditGroupView(new EditGroupViewModel()
        {
            Group = model,
            Title = "修改分组名称",
            Name = model.GroupName ?? "",
        }));
    }

    /// <summary>
    /// 复制当前分组设备的卡号 多个用英文逗号隔开
    /// </summary>
    public void BatchCopyId(MultiWinMonitorGroupViewModel vm)
    {
        // A null or empty UserCards collection gives a warning and leaves the clipboard untouched.
        if (vm.UserCards == null || vm.UserCards.Count == 0)
        {
            VToastBox.ShowWarning("当前分组没有云机");
            return;
        }
        // The resourceId values are joined with commas and no spaces, so three cards give "a,b,c".
        Clipboard.SetDataObject(string.Join(',', vm.UserCards.Select(x => x.Phone.resourceId).ToList()));
        VToastBox.ShowSuccess("复制成功");
    }

    /// <summary>
    /// 复制选中设备的卡号 多个用英文逗号隔开
    /// </summary>
    public void BatchCopyId()
    {
        if (!SelectTipsAndBatch())
        {
            return;
        }
        Clipboard.SetDataObject(string.Join(',', PhoneSelectedList.Values.Select(x => x.PhoneVM.Phone.resourceId).ToList()));
        VToastBox.ShowSuccess("复制成功");
    }

    /// <summary>
    /// 批量修改设备备注
    /// </summary>
    /// <param name="mode">1:输入框批量修改备注 2:每个设备单独修改备注</param>
    public void BatchUpdateDiskName(MultiWinMonitorGroupViewModel item, string mode)
    {
        // 只能操作自己的次账号设备（authPhone == "0"）
        var list = item.UserCards?.Where(x => x.Phone.authPhone == "0").Select(x => x.Phone.id).ToList() ?? [];

        if (list.Count == 0)
        {
            VToastBox.ShowWarning("当前分组没有云机");
            return;
        }
        // Mode "1" sends only ids to one shared-name dialog. Mode "2" sends the filtered card view
        // models for per-device editing. Any other mode string does nothing.
        if (mode == "1")
        {
            var result = VDialogPageView.ShowDialog(new UpdateDiskNameBatchView(new UpdateDiskNameBatchViewModel
            {
                IdList = list,
            }));
            if (result == true)
            {
                // The display names are reloaded only when the dialog returns true.
                ReGetPhoneName();
            }
        }
        else if (mode == "2")
        {
            var result = VDialogPageView.ShowDialog(new BatchUpdateDiskNameView(new BatchUpdateDiskNameViewModel(item.UserCards.Where(x => x.Phone.authPhone == "0").ToList())));
            if (result == true)
            {
                ReGetPhoneName();
            }
        }
    }

    /// <summary>
    /// 批量修改设备备注
    /// </summary>
    /// <param name="mode">1:输入框批量修改备注 2:每个设备单独修改备注</param>
    public void BatchUpdateDiskName(string mode)
    {
        if (!SelectTipsAndBatch())
        {
            return;
        }

        if (mode == "1")
        {
            // 只能操作自己的次账号设备（authPhone == "0"）
            var list = PhoneSelectedList.Values.Where(x => x.PhoneVM.Phone.authPhone == "0").Select(x => x.PhoneVM.Phone.id).ToList();
            var result = VDialogPageView.ShowDialog(new UpdateDiskNameBatchView(new UpdateDiskNameBatchViewModel
            {
                IdList = list,
            }));
            if (result == true)
            {
                ReGetPhoneName();
            }
        }
        else if (mode == "2")
        {
            // 只能操作自己的次账号设备（authPhone == "0"）
            var result = VDialogPageView.ShowDialog(new BatchUpdateDiskNameView(new BatchUpdateDiskNameViewModel(OrderPhoneSelectedList().Where(x => x.PhoneVM.Phone.authPhone == "0").Select(x => x.PhoneVM).ToList())));
            if (result == true)
            {
                ReGetPhoneName();
            }
        }
    }

    /// <summary>
    /// 批量同时效设备
    /// </summary>
    public void ToDeviceAuth()
    {
        V.MainWindow.VM.ToDeviceAuth();
    }

    /// <summary>
    /// 批量设备变更
    /// </summary>
    public void DeviceChange()
    {
        if (SyncOperateSelected)
        {
            VToastViewModel.Show("正在同步中，请关闭后在操作");
            return;
        }

        // SuccessCallback runs with the ids the dialog reports. Ids that are not in phoneItemMap,
        // or whose refetch fails, are skipped.
        VDialogPageView.ShowDialog(new DeviceChangeView(new DeviceChangeViewModel()
        {
            SuccessCallback = async (ids) =>
            {
                foreach (var id in ids)
                {
                    if (phoneItemMap?.TryGetValue(id, out var item) == true)
                    {
                        var apiResult = await VLogic.GetPhoneObj(id);
                        if (apiResult?.IsSuccess == true)
                        {
                            var model = apiResult.As();
                            if (model != null)
                            {
                                // The locally stored row for this id in cloud_phone_mount2 is
                                // deleted before the card is refreshed from the new server model.
                                await VSQLite.ExecuteNonQueryAsync($"delete from cloud_phone_mount2 where id='{model.id}'");
                                item.PhoneVM.Refresh(model);
                                item.BusinessStatus11Button = model.businessStatus == 11 ? Visibility.Visible : Visibility.Collapsed;
                                item.BusinessStatus12Button = model.businessStatus == 12 ? Visibility.Visible : Visibility.Collapsed;
                            }
                            // userCardId is read after Refresh(model), so the lookup uses the
                            // updated object. The stream client is disposed and detached from the
                            // card before it is removed from the shared dictionary.
                            if (ZalveLix.Foundation.External.PaaSMediaStream.Clients.TryGetValue(item.PhoneVM.Phone.userCardId, out var client))
                            {
                                client.Dispose();
                                item.MediaStreamClient = null;
                                ZalveLix.Foundation.External.PaaSMediaStream.Clients.TryRemove(item.PhoneVM.Phone.userCardId, out _);
                            }
                            // The card reloads even when model was null, because this refresh sits
                            // outside the null check.
                            await item.Refresh(false);
                        }
                    }
                }
            }
        }));
    }

    /// <summary>
    /// 批量设备转入
    /// </summary>
    public void DeviceTransfer()
    {
        // This command does not call SelectTipsAndBatch, so with nothing selected the dialog opens
        // with an empty default list.
        VDialogPageView.ShowDialog(new TransferPhoneView(new TransferPhoneViewModel()
        {
            //默认选中数据
            DefaultSelectIdList = PhoneSelectedList.Values.Select(x => x.PhoneVM.Phone.id).ToList(),
        }));
    }

    /// <summary>
    /// 单个跳转设备转入
    /// </summary>
    public void ToDeviceTransfer(MultiWinMonitorGroupViewModel vm)
    {
        // If UserCards is null, DefaultSelectIdList is null rather than empty.
        VDialogPageView.ShowDialog(new TransferPhoneView(new TransferPhoneViewModel()
        {
            DefaultSelectIdList = vm.UserCards?.Select(x => x.Phone.id).ToList(),
        }));
    }

    /// <summary>
    /// 推送应用
    /// </summary>
    public void PushApk()
    {
        FileTransferPopup = false;
        if (!SelectTipsAndBatch())
        {
            return;
        }
        // The ids and resourceIds are projected from one snapshot, so CardIds and CardResourceIds
        // below stay in matching order.
        var list = PhoneSelectedList.Values.Select(x => new
        {
            id = x.PhoneVM.Phone.id,
            resourceId = x.PhoneVM.Phone.resourceId,
        }).ToList();
        // FileType 1 marks an app push, and PushFile sends the same payload with FileType 2.
        VDialogPageView.ShowDialog(new BatchFilePushView(new BatchFilePushViewModel()
        {
            FileType = 1,
            CardIds = list.Select(x => x.id).ToList(),
            CardResourceIds = list.Select(x => x.resourceId).ToList(),
        }));
    }

    /// <summary>
    /// 推送文件
    /// </summary>
    public void PushFile()
    {
        FileTransferPopup = false;
        if (!SelectTipsAndBatch())
        {
            return;
        }
        var list = PhoneSelectedList.Values.Select(x => new
        {
            id = x.PhoneVM.Phone.id,
            resourceId = x.PhoneVM.Phone.resourceId,
        }).ToList();
        VDialogPageView.ShowDialog(new BatchFilePushView(new BatchFilePushViewModel()
        {
            FileType = 2,
            CardIds = list.Select(x => x.id).ToList(),
            CardResourceIds = list.Select(x => x.resourceId).ToList(),
        }));
    }

    /// <summary>
    /// 刷新
    /// </summary>
    public async void Refresh()
    {
        // The isRefresh flag drops a second Refresh while one is still running. The finally block
        // always clears it, even after an exception.
        if (isRefresh)
        {
            return;
        }
        isRefresh = true;
        try
        {
            // 保存当前同步状态（必须在 ReGetPhoneData 清除前保存）
            var syncItemIds = RawVMList.Where(x => x.MonitorIfCreated?.IsSynchronize == true)
                                       .Select(x => x.Phone.id)
                                       .ToHashSet();
            var mainSyncId = MainMonitorSyncVM?.PhoneVM.Phone.id;
            bool hasSyncState = syncItemIds.Count > 0;

            var apiResult = await VLogic.GetUserCardStatusList();
            // Each counter falls back to 0 when the call fails or the field is missing.
            ExpiringCount = apiResult?.As<int>("dueNumber") ?? 0;
            MaintainCount = apiResult?.As<int>("maintenanceNumber") ?? 0;
            FaultCount = apiResult?.As<int>("faultNumber") ?? 0;
            // The group list loads before phone data, so the rebuilt cards can be placed into the
            // current groups.
            await ReGetPhoneGroupList();
            await ReGetPhoneData();

            // 恢复同步状态：ReGetPhoneData 会清除所有 IsSynchronize，用保存的列表重新赋值
            if (hasSyncState)
            {
                // Ids that no longer appear in PhoneItemList after the reload are dropped from
                // sync without notice.
                foreach (var item in PhoneItemList)
                {
                    if (syncItemIds.Contains(item.PhoneVM.Phone.id))
                    {
                        item.IsSynchronize = true;
                        if (mainSyncId.HasValue && item.PhoneVM.Phone.id == mainSyncId.Value)
                        {
                            // The main sync monitor is set only when its phone survived the
                            // reload. Otherwise MainMonitorSyncVM keeps whatever ReGetPhoneData
                            // left there.
                            MainMonitorSyncVM = item.Monitor; // 主机通过 UI 绑定自动显示
                        }
                    }
                }
            }

            VToastBox.ShowSuccess("刷新成功");
        }

        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "MultiWinMonitorViewModel Refresh");
            VToastBox.ShowWarning("刷新失败");
        }
        finally
        {
            isRefresh = false;
        }
    }

    /// <summary>
    /// 刷新数据，重建所有云机视图
    /// </summary>
    public async void RefreshData()
    {
        PreviewDiag.Info("列表刷新", "全部", "RefreshData：重新拉取云机列表，卡片将重建并重新挂载");
        // ReLoadData is called without await, so the status counters below can update before the
        // card list is rebuilt.
        ReLoadData();
        var apiResult = await VLogic.GetUserCardStatusList();
        ExpiringCount = apiResult?.As<int>("dueNumber") ?? 0;
        MaintainCount = apiResult?.As<int>("maintenanceNumber") ?? 0;
        FaultCount = apiResult?.As<int>("faultNumber") ?? 0;
    }

    /// <summary>
    /// 打开批量窗口 (从左上到右下顺序排列)
    /// </summary>
    public void BatchOpenWindow(MouseButtonEventArgs e)
    {
        if (!SelectTipsAndBatch())
        {
            return;
        }

        BatchOpPopup = false;
        // At most 25 windows are arranged, which fits the 5-column grid as five full rows. Extra
        // selections are ignored.
        var targetItems = PhoneSelectedList.Values.Take(25).ToList();
        int count = targetItems.Count;
        if (count == 0) return;

        // ── 紧凑平铺布局算法 ──
        // 规则：≤3台单行铺满工作区；≥4台时每行最多5台（9:16）
        int colCount  = Math.Min(count, 5);           // 最多5列
        // This is ceiling division. For example, 7 windows give colCount 5 and rowCount (7+4)/5 =
        // 2.
        int rowCount  = (count + colCount - 1) / colCount; // 行数

        // 获取主屏工作区（排除任务栏）
        var workArea = SystemParameters.WorkArea;
        double screenWidth  = workArea.Width;
        double screenHeight = workArea.Height;

        // 计算单窗口宽高（9:16 比例）
        double winWidth, winHeight;
        // With three or fewer windows, each one is a third of the work-area width at full height,
        // so one or two windows leave the rest of the row empty.
        if (count <= 3)
        {
            // ≤3台单行直接铺满工作区
            winWidth  = screenWidth / 3;
            winHeight = screenHeight;
        }
        else
        {
            winWidth  = screenWidth / colCount;
            winHeight = winWidth * 16.0 / 9.0;
            // 若总高超出工作区，按高度纵向收缩
            if (winHeight * rowCount > screenHeight)
            {
                // Worked example: a 1920x1040 work area with 7 windows gives width 384 and height
                // about 682.7. Two rows need about 1365 pixels, so the height becomes 520 and the
                // width 292.5.
                winHeight = screenHeight / rowCount;
                winWidth  = winHeight * 9.0 / 16.0;
            }
        }

        double startLeft = 0;
        double startTop  = 0;

        for (int i = 0; i < count; i++)
        {
            var item = targetItems[i];
            var phoneId = item.PhoneVM.Phone.id;

            // A missing or null entry in OpenedWindows makes the card open its stream window, and
            // the registry is then read again. If it is still missing, the window is skipped but
            // keeps its grid slot.
            if (!V.OpenedWindows.TryGetValue(phoneId, out var window) || window == null)
            {
                item.CreateStreamWindow(item.PhoneVM.Phone, true);
                V.OpenedWindows.TryGetValue(phoneId, out window);
            }

            if (window != null)
            {
                // Slots fill left to right, then top to bottom. In the 7-window example, index 6
                // lands at row 1, column 1, which is Left 292.5 and Top 520.
                int row = i / colCount;
                int col = i % colCount;

                // 取消屏幕中心定位；恢复后用 Left/Top 绝对坐标
                window.WindowStartupLocation = WindowStartupLocation.Manual;

                if (window.WindowState == WindowState.Maximized ||
                    window.WindowState == WindowState.Minimized)
                {
                    // A maximized or minimized window ignores the Left, Top and size values set
                    // below, so it is first returned to the normal state.
                    window.WindowState = WindowState.Normal;
                }

                // ★ 关键：平铺标记必须在 Width/Height 赋值【之前】置位。
                if (window is VMediaChannelView tileView && tileView.ViewModel != null)
                    tileView.ViewModel.IsTileMode = true;

                // 设置窗口大小
                window.Width  = winWidth;
                // The VMediaChannelView check runs before this size change because the existing
                // comment requires IsTileMode to be set first.
                window.Height = winHeight;

                // 设置坐标
                window.Left = startLeft + col * winWidth;
                // Positions start at 0,0 and ignore workArea.Left and workArea.Top.
                window.Top  = startTop  + row * winHeight;

                // 激活窗口（仅当窗口可见时）
                if (window.IsVisible)
                    window.Activate();
            }
        }
    }

    /// <summary>
    /// 关闭全部窗口
    /// </summary>
    public void BatchCloseWindow()
    {
        if (VMessageDialogViewModel.ShowDialog("提示", "确定关闭全部窗口吗？") == true)
        {
            // All open VMediaChannelView windows close only after the user confirms.
            VWindow.CloseWindows<VMediaChannelView>();
        }
    }

    /// <summary>
    /// 批量操作
    /// </summary>
    public void BatchOperate(string suffix)
    {
        if (!SelectTipsAndBatch())
        {
            return;
        }

        // The selection is passed in OrderPhoneSelectedList order, and the suffix is passed
        // through unchanged.
        VDialogPageView.ShowDialog(new CloudPhoneAppOperateView(new CloudPhoneAppOperateViewModel
        {
            Suffix = suffix,
            CloudPhones = OrderPhoneSelectedList(),
        }));
    }

    /// <summary>
    /// 批量重启
    /// </summary>
    public void BatchReboot()
    {
        if (!SelectTipsAndBatch())
        {
            return;
        }
        if (SyncOperateSelected)
        {
            VToastViewModel.Show("同步中，请关闭同步后在操作");
            return;
        }

        var list = PhoneSelectedList.Values.ToList();
        // Only phones with resourceStatus 0 and businessStatus 0 are eligible to restart.
        var newList = list.Where(x => x.PhoneVM.Phone.resourceStatus == 0 && x.PhoneVM.Phone.businessStatus == 0).ToList();
        // 设计上：预警已开通（非故障、设备正常）可重启；未开通 / 恢复中 / 变更中 / 维护中 / 故障损坏 不可重启
        var result = VMessageDialogViewModel.ShowDialogForRedTipsShow(V.MainWindow, "重启设备", "重启设备预计需要1-3分钟，是否开始重启？", $"提示：{list.Count - newList.Count}台设备不支持重启");
        if (result != true)
        {
            return;
        }
        // The dialog appears even when no phone is eligible. Confirming then just returns without
        // calling Reboot.
        if (newList.Count == 0)
        {
            return;
        }
        Reboot(newList);
    }

    /// <summary>
    /// 批量恢复出厂
    /// </summary>
    public void BatchRecovery()
    {
        if (!SelectTipsAndBatch())
        {
            return;
        }
        if (SyncOperateSelected)
        {
            VToastViewModel.Show("同步中，请关闭同步后在操作");
            return;
        }
        // The eligibility rule and confirm-then-check order are the same as in BatchReboot, but
        // this hands the list to Recovery.
        var list = PhoneSelectedList.Values.ToList();
        // 同上：预警已开通可恢复；未开通 / 恢复中 / 变更中 / 维护中 / 故障损坏 不可恢复
        var newList = list.Where(x => x.PhoneVM.Phone.resourceStatus == 0 && x.PhoneVM.Phone.businessStatus == 0).ToList();
        var result = VMessageDialogViewModel.ShowDialogForRedTipsShow(V.MainWindow, "恢复出厂", "恢复出厂将清除云手机上的所有数据，建议谨慎使用。", $"提示：{list.Count - newList.Count}台设备不支持恢复出厂");
        if (result != true)
        {
            return;
        }
        if (newList.Count == 0)
        {
            return;
        }
        Recovery(newList);
    }

    /// <summary>
    /// 批量停止
    /// </summary>
    public void BatchStop()
    {
        if (!SelectTipsAndBatch())
        {
            return;
        }

        // There is no sync check here, so a stop batch can open while sync is on, unlike reboot
        // and factory reset.
        VDialogPageView.ShowDialog(new BatchStopView(new BatchStopViewModel
        {
            CloudPhones = OrderPhoneSelectedList(),
        }));
    }
}
