/*
 * Runs synchronized control of several cloud phones, where one selected device is the master whose
 * media window drives the rest. btnSyncOp_Click switches the mode. Starting asks the backend for a
 * multi-control session, retrying without any devices it reports as failed. It then disables the
 * other monitors, closes the selected devices' open windows, makes the first selected device
 * master through SetMainSyncOp and starts the command loop. Stopping undoes these steps.
 * SetMainSyncOp moves the master role, and the two methods share MainMonitorSyncVM,
 * MainMediaSyncVM and V.OpenedWindows.
 */
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZalveLix.Business;
using ZalveLix.Foundation;
using ZalveLix.Models;
using ZalveLix.Views;
using ZalveLix.WindowViews;
using Windows.Win32;
using Task = System.Threading.Tasks.Task;

namespace ZalveLix.ViewModels.CloudPhone
{
    public partial class MultiWinMonitorViewModel : ViewModelBase
    {
        /// <summary>
        /// Makes vm the master and does nothing if it already is. With isCheckPaas false the
        /// server-side master change is skipped, and since that is the only await, the whole method
        /// then runs synchronously before the caller continues.
        /// </summary>
        public async void SetMainSyncOp(MachineMonitorItemViewModel vm, bool isCheckPaas = true)
        {
            // 2025/9/18新增：执行同步操作时防止多个设备选中主控同步，这里要根据paas主控来判断
            if (MainMonitorSyncVM != vm)
            {
                // A server-side master change is requested only for PaaS phones whose userCardId
                // differs from the master recorded for the current session.
                if (isCheckPaas && vm.PhoneVM.Phone.IsPaaS && multiControlModel?.paasMasterId != vm.PhoneVM.Phone.userCardId)
                {
                    try
                    {
                        // The local record changes only when the server reports success; a failed
                        // or null result keeps the old id, so a later call asks again.
                        var rs = await VLogic.MultiControlChangeMaster(multiControlModel.sessionId, vm.PhoneVM.Phone.userCardId);
                        // 更新主控记录
                        multiControlModel.paasMasterId = rs?.IsSuccess == true ? vm.PhoneVM.Phone.userCardId : multiControlModel.paasMasterId;
                    }
                    catch (Exception ex)
                    {
                        // A failed master change is only logged; the local switch below still goes
                        // ahead.
                        Log.Error(ex, "SetMainSyncOp->MultiControlChangeMaster 修改paas主控失败:{0}");
                    }
                }

                PInvoke.FindWindow((string)null, vm.PhoneVM.Phone.diskName);
                // 2026-02-04 获取同步窗口不能直接使用CloudPhoneWindow类型去获取同步窗口，可能是以VirtualCallPhoneView打开的普通窗口
                if (V.OpenedWindows.TryGetValue(vm.PhoneVM.Phone.id, out var openedWindow))
                {
                    // 更换主控时先激活窗口
                    if (openedWindow.WindowState == WindowState.Minimized)
                    {
                        // A minimized window is restored and any other is shown, then Activate
                        // brings the existing master window to the front.
                        openedWindow.WindowState = WindowState.Normal;
                    }
                    else
                    {
                        openedWindow.Show();
                    }
                    openedWindow.Activate();
                    // 还要修改媒体控件的屬性，2025/7/30 以WebView2实现的控件媒体控制功能集成到总控进程了，可以统一为都是媒体控件
                    if (openedWindow is VMediaChannelView mediaView)
                    {
                        // An already open media view is turned into the master view in place, and
                        // MainMediaSyncVM points at it so later cleanup can reach it.
                        mediaView.ViewModel.IsSynchronize = true;
                        mediaView.ViewModel.IsMainSynchronize = true;
                        mediaView.ViewModel.Synchronized();
                        MainMediaSyncVM = mediaView.ViewModel;

                        // 这里很恶心以前所有的功能也要适应paas效果，这里必须要备注一下是媒体控件是以磁盘盘符为唯一id，切换paas并不会改变id
                        if (!mediaView.ViewModel.Phone.IsPaaS)
                        {
                            MainMediaSyncVM.SetPauseSendControl(true);
                        }
                        else
                        {
                            MainMediaSyncVM.SetPauseSendControl(false);
                        }
                    }
                }
                else
                {
                    // 更换主控时保存并恢复坐标尺寸，以前移动只改变ID但不能记录到数据库里，现在基本上都直接改数据库了
                    if (MainMonitorSyncVM != null)
                    {
                        // With no window open, the old master's saved position and size are copied
                        // to the new master's record so the new window opens where the old one
                        // was. For example, X=100, Y=50, 400x800 carries over unchanged. This
                        // happens only if the old record exists; a missing new record is created.
                        var oldWindowModel = VSQLite.Select<PhoneWindowDataModel, long>(MainMonitorSyncVM.PhoneVM.Phone.id);
                        var newWindowModel = VSQLite.Select<PhoneWindowDataModel, long>(vm.PhoneVM.Phone.id);
                        if (oldWindowModel != null)
                        {
                            if (newWindowModel == null)
                            {
                                newWindowModel = new PhoneWindowDataModel();
                            }
                            newWindowModel.Id = vm.PhoneVM.Phone.id;
                            newWindowModel.X = oldWindowModel.X;
                            newWindowModel.Y = oldWindowModel.Y;
                            newWindowModel.Width = oldWindowModel.Width;
                            newWindowModel.Height = oldWindowModel.Height;
                            VSQLite.Insert(newWindowModel);
                        }
                    }

                    try
                    {
                        var syncViewM = new VMediaChannelViewModel(vm.PhoneVM.Phone)
                        {
                            IsSynchronize = true
                        };
                        // The view gets the ordered phone list, or an empty list when no monitor
                        // instance is available.
                        syncViewM.PhoneList = MultiWinMonitorViewModel.Self?.OrderPhoneList().Select(x => x.Phone).ToList() ?? new List<CloudPhoneModel>();
                        var winPushFlow = new VMediaChannelView(syncViewM);
                        // When the view model closes, the window content is disposed if it
                        // supports IDisposable.
                        syncViewM.Closed = () =>
                        {
                            if (winPushFlow.Content is IDisposable disposable)
                            {
                                disposable.Dispose();
                            }
                        };
                        syncViewM.IsMainSynchronize = true;
                        // The window is registered under the phone id before it is shown, so later
                        // lookups by id, including closing it as an old master, find it.
                        V.OpenedWindows.TryAdd(vm.PhoneVM.Phone.id, winPushFlow);
                        VMediaChannelViewModel.Set(winPushFlow, vm.PhoneVM.Phone.id, true);
                        MainMediaSyncVM = winPushFlow.ViewModel;
                        winPushFlow.Show();
                    }
                    catch (Exception ex)
                    {
                        // Errors while creating the window are logged, and the master flags below
                        // are still moved to vm.
                        Log.Error(ex, "VMediaChannelView Thread");
                    }
                }

                // The previous master is kept so it can get its preview back and have its master
                // window closed.
                var oldSyncMonitor = MainMonitorSyncVM;
                MainMonitorSyncVM = vm;
                // The new master is marked operating and master, and its preview image stops while
                // it is controlled through its window.
                vm.PhoneVM.IsOperating = true;
                vm.SetMaster(true);
                // 设置主控前停止预览图
                vm.StopPreviewImage(false, "SetMainSyncOp");
                if (oldSyncMonitor != null)
                {
                    // The old master returns to a plain monitor: preview resumes, the master flag
                    // is cleared and its window is closed.
                    oldSyncMonitor.StartPreviewImage();
                    oldSyncMonitor.SetMaster(null);
                    // 删除旧的主控控件
                    if (V.OpenedWindows.TryGetValue(oldSyncMonitor.PhoneVM.Phone.id, out var win))
                    {
                        // Dispatcher.Invoke runs Close on the window's own thread and waits for it
                        // to finish.
                        win.Dispatcher.Invoke(win.Close);
                    }
                }
            }
        }

        /// <summary>
        /// Toggles synchronized operation. Mode 0 requires batch selection mode and at least two
        /// selected devices; other modes skip those checks.
        /// </summary>
        private async void btnSyncOp_Click(int mode)
        {
            // Outside batch mode the user is only offered a switch into selection mode. Confirming
            // enables it and returns without starting sync.
            if (!BatchModeChecked && mode == 0)
            {
                var rs = VMessageDialogViewModel.ShowDialog("提示", "未选择设备是否切换到选择模式选择设备");
                if (rs != true)
                {
                    return;
                }

                BatchModeChecked = true;
                PhoneItemBatchMode();
                return;
            }

            var selList = this.OrderPhoneSelectedList();
            if (selList.Count <= 1 && mode == 0)
            {
                VMessageDialogViewModel.ShowDialog("提示", "选中两台以上的设备才能进行同步操作");
                return;
            }

            // The SyncOperateSelected flag decides whether this click starts or stops
            // synchronization.
            if (!this.SyncOperateSelected)
            {
                var firstItem = selList.First();
                // The session is requested for all selected phone ids, with the first selected
                // device's card as master.
                var result = await VLogic.MultiControlStart(selList.Select(x => x.PhoneVM.Phone.id).ToList(), firstItem.PhoneVM.Phone.userCardId);
                // Status 10001 means some devices failed. Their ids are parsed from the response
                // and matched against the selection to find which can still take part.
                if (result != null && result.status == 10001)
                {
                    var failedSet = VPartialSupport.ParseFailedIdSet(result.data);
                    var failedIds = VPartialSupport.IntersectFailedResourceIds(selList.Select(x => x.PhoneVM.Phone.id), failedSet);
                    var failedCount = failedIds.Count;
                    var availableList = selList.Where(x => !failedSet.Contains(x.PhoneVM.Phone.id)).ToList();
                    if (availableList.Count == 0)
                    {
                        // If every selected device failed, a dialog reports this and nothing
                        // starts.
                        VPartialSupport.ShowNoAvailableDeviceDialog(failedCount, result.status, failedIds);
                        return;
                    }
                    // The user confirms going on with the rest. For example, with 5 selected and 2
                    // failed, the dialog lists 2 failed and 3 available.
                    var confirmed = VPartialSupport.ShowPartialFailedConfirmDialog(
                        failedCount, availableList.Count, result.status, failedIds, "同步操作确认");
                    if (confirmed != true) return;
                    // 取消异常设备的选中状态，并停止对其发送控制指令
                    foreach (var failedItem in selList.Where(x => failedSet.Contains(x.PhoneVM.Phone.id)))
                    {
                        // Deselecting the failed devices drops them from the selection list that
                        // is rebuilt next.
                        failedItem.Selected = false;
                    }
                    // 重新获取选中列表，确保只包含成功的设备
                    selList = this.OrderPhoneSelectedList();
                    // If one device or none remains, sync cannot run and the click ends here.
                    if (selList.Count <= 1)
                    {
                        VMessageDialogViewModel.ShowDialog("提示", "选中两台以上的设备才能进行同步操作");
                        return;
                    }

                    firstItem = selList.First();
                    // The request is retried with the reduced list, and its first device becomes
                    // the new master.
                    result = await VLogic.MultiControlStart(selList.Select(x => x.PhoneVM.Phone.id).ToList(), firstItem.PhoneVM.Phone.userCardId);
                    if (result is not { IsSuccess: true })
                    {
                        Log.Error("MultiControlStart Retry Fail：{0}", result?.msg ?? "");
                        VToastBox.ShowError(result?.msg ?? "同步操作开启失败");
                        return;
                    }
                }
                else if (result is not { IsSuccess: true })
                {
                    // Any other unsuccessful or null result is logged and shown as a toast.
                    Log.Error("MultiControlStart Fail：{0}", result?.msg ?? "");
                    VToastBox.ShowError(result?.msg ?? "同步操作开启失败");
                    return;
                }

                // The button and flags switch to the running state only after the backend has
                // accepted the session.
                SyncOperateSelected = true;
                SyncOperateAllEnabled = false;
                BtnSyncOpText = "关闭同步";

                // 先禁用未选中的设备
                foreach (var item in this.PhoneItemList)
                {
                    // Only monitors that were already created are disabled; selected ones are
                    // enabled again in the next loop.
                    var itemMonitor = item.MonitorIfCreated;
                    if (itemMonitor != null)
                    {
                        itemMonitor.IsEnabled = false;
                    }
                }

                foreach (var winModel in selList)
                {
                    if (winModel.Selected)
                    {
                        winModel.IsSynchronize = true;
                        winModel.IsEnabled = true;
                    }
                }
                // 重新打开所有被选中的，记录尺寸的时候进程窗口会同步过来，这里需要关掉进程窗口
                V.OpenedWindows
                    .Where(x => selList.Any(y => y.PhoneVM.Phone.id == x.Key))
                    .Select(x => x.Value)
                    .ToList()
                    .ForEach(x => x.Dispatcher.Invoke(x is VMediaChannelView media ? media.ViewModel.Close : x.Close));
                // isCheckPaas is false because the session was just started with this device's
                // card as master.
                SetMainSyncOp(firstItem, false);
                try
                {
                    // 首先要解析多平台操作的会话信息
                    var controlModel = result.As();
                    // A session model that cannot be parsed is logged, and the command loop and
                    // session saving are skipped.
                    if (controlModel == null)
                    {
                        Log.Error("MultiControlStart Fail：{0}", "model is null");
                        return;
                    }
                    Log.Information("MultiControlStart OK sessionId={0} phoneCount={1}", controlModel.sessionId, selList.Count);
                    LoopSendWsCommandAsync(controlModel);
                    SaveMultiControlSession(controlModel.sessionId);
                    // Selected devices stop their preview image while commands are sent to them.
                    selList.Where(x => x.Selected).ToList().ForEach(x => x.StopPreviewImage(true, "btnSyncOp_Click"));
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "LoopSendWsCommandAsync");
                }
            }
            else
            {
                // 还原同步操作时隐藏的按钮
                if (this.BtnSyncOpText == "同步操作")
                {
                    // If the button already shows the idle label, there is no running sync to
                    // stop.
                    return;
                }
                SyncOperateAllEnabled = true;
                SyncOperateSelected = false;
                BtnSyncOpText = "同步操作";

                // The session file is closed and the backend session stopped before the UI is
                // restored.
                CloseMultiControlSessionFile();
                MultiControlStop();

                // Each currently selected item leaves sync mode, loses its master flag and resumes
                // its preview.
                foreach (var winModel in selList)
                {
                    winModel.IsSynchronize = false;
                    winModel.SetMaster(null);
                    winModel.StartPreviewImage();
                }
                // 恢复所有设备的可用状态
                foreach (var item in this.PhoneItemList)
                {
                    var itemMonitor = item.MonitorIfCreated;
                    if (itemMonitor != null)
                    {
                        itemMonitor.IsEnabled = true;
                    }
                }

                // The master gets its preview back and its window is re-enabled on the window's
                // own thread.
                if (this.MainMonitorSyncVM != null)
                {
                    this.MainMonitorSyncVM.StartPreviewImage();
                    if (V.OpenedWindows.TryGetValue(this.MainMonitorSyncVM.PhoneVM.Phone.id, out var win))
                    {
                        win.Dispatcher.Invoke(() =>
                        {
                            win.IsEnabled = true;
                        });
                    }

                    // 专门对应媒体主控操作到点击更多按钮置顶的bug，做清理
                    if (this.MainMediaSyncVM != null)
                    {
                        if (this.MainMediaSyncVM.ClipboardViewModel != null)
                        {
                            // The clipboard view's synced device count drops back to one device.
                            this.MainMediaSyncVM.ClipboardViewModel.SyncOpDeviceCount = 1;
                        }
                    }

                    // Both master references are cleared, so the next start has no old master
                    // whose window SetMainSyncOp would close.
                    this.MainMediaSyncVM = null;
                    this.MainMonitorSyncVM = null;
                }
            }
        }
    }
}
