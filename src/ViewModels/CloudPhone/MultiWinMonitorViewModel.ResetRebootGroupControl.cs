/*
 * Runs batch device operations and the waiting states that follow them in the multi-window
 * monitor: factory reset, reboot, app install/uninstall/open, one-shot group control over
 * WebSockets, and adding a device to a live sync session. Reset and reboot take the same path:
 * close any open window for each chosen device, send devices whose validTime is positive to the
 * batch API, and on status 10001 offer to retry without the rejected ones. After success each
 * device enters a waiting state (MountState 1, IsWaiting, businessStatus 9 or 8). Server pushes to
 * PhoneBusinessStatus, a 60-second timer and, for reset only, a per-device fallback later clear
 * that state. A per-device counter in _recoveryEpoch lets a newer reset cancel the fallback of an
 * older one.
 */
using System;
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.DependencyInjection;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZalveLix.Business;
using ZalveLix.Foundation;
using ZalveLix.Foundation.Controls;
using ZalveLix.Foundation.Enums;
using ZalveLix.Foundation.Extensions;
using ZalveLix.Models;
using ZalveLix.WindowViews;
using static ZalveLix.Business.VLogic;

namespace ZalveLix.ViewModels.CloudPhone
{
    /// <summary>
    /// 多开窗主控制台
    /// </summary>
    public partial class MultiWinMonitorViewModel : ViewModelBase
    {
        /// <summary>
        /// Handles a server status push for one device, looked up by id in phoneItemMap. There are
        /// three branches. operateStatus -1 with businessStatus 11 or 12 forces a waiting state.
        /// operateStatus 2 means an operation is in progress. Any other operateStatus is treated as
        /// completion. Pushes for ids not in the map are only logged.
        /// </summary>
        public async void PhoneBusinessStatus(long id, int operateStatus, int businessStatus)
        {
            // 无条件记录原始入口日志，用于判定推送是否送达、是否命中本窗口设备
            if (!(phoneItemMap?.ContainsKey(id) ?? false))
                PreviewDiag.Info("推送", $"userCardId={id}",
                    $"收到 previewPageStatusNotice operateStatus={operateStatus} businessStatus={businessStatus}，但列表里找不到这台设备，直接丢弃");
            // The null-conditional falls back to false, so a null map drops the push the same way
            // an unknown id does.
            if (phoneItemMap?.TryGetValue(id, out PhoneItemViewModel vm) ?? false)
            {
                PreviewDiag.Info("推送", vm.PhoneVM.DiskName,
                    $"收到 operateStatus={operateStatus} businessStatus={businessStatus} → 当前 本地businessStatus={vm.PhoneVM.Phone.businessStatus} IsWaiting={vm.PhoneVM.IsWaiting} MountState={vm.MountState}");

                // This branch has no debounce check, so a repeated 11/12 push always rewrites the
                // state and the two button visibilities. Only the button that matches the status
                // is shown.
                if (operateStatus == -1 && businessStatus is 11 or 12)
                {
                    // 权威等待态：覆盖任何防抖窗口
                    vm.MountState = 1;
                    vm.PhoneVM.IsWaiting = true;
                    vm.PhoneVM.WaitText = businessStatus == 12 ? "设备故障\r\n数据迁移未完成" : "设备更换中\r\n数据迁移预计10-30分钟完成";
                    vm.PhoneVM.Phone.businessStatus = businessStatus;
                    vm.BusinessStatus11Button = businessStatus == 11 ? Visibility.Visible : Visibility.Collapsed;
                    vm.BusinessStatus12Button = businessStatus == 12 ? Visibility.Visible : Visibility.Collapsed;
                    return;
                }

                // A push with operateStatus 2 puts the device into the in-progress waiting state.
                // businessStatus 8 selects the reboot text, and any other value selects the reset
                // text.
                if (operateStatus == 2)
                {
                    // 防抖：状态与等待文案都未变则忽略（但文案变更如 8↔9 需刷新）
                    if (vm.PhoneVM.IsWaiting && vm.PhoneVM.Phone.businessStatus == businessStatus)
                    {
                        PreviewDiag.Info("推送", vm.PhoneVM.DiskName, "操作进行中(operateStatus=2)：状态未变，防抖丢弃");
                        return;
                    }

                    PreviewDiag.Info("推送", vm.PhoneVM.DiskName,
                        $"操作进行中(operateStatus=2, businessStatus={businessStatus}) → 置 MountState=1 + 等待态");
                    vm.BusinessStatus11Button = Visibility.Collapsed;
                    vm.BusinessStatus12Button = Visibility.Collapsed;

                    vm.MountState = 1;
                    vm.PhoneVM.IsWaiting = true;
                    vm.PhoneVM.WaitText = businessStatus == 8 ? "设备重启中\n预计需要1-3分钟" : "设备重置中\n预计需要1-3分钟";
                    vm.PhoneVM.Phone.businessStatus = businessStatus;

                    vm.BusinessStatus11Button = Visibility.Collapsed;
                    vm.BusinessStatus12Button = Visibility.Collapsed;
                    return;
                }

                // 防抖：本地已复位且不在等待态（例如60秒定时器已清掉）→ 跳过冗余刷新
                if (vm.PhoneVM.Phone.businessStatus == 0 && !vm.PhoneVM.IsWaiting)
                {
                    PreviewDiag.Info("推送", vm.PhoneVM.DiskName,
                        $"操作完成(businessStatus={businessStatus}) 被防抖丢弃：本地已是 businessStatus=0 且 IsWaiting=false（多半是 60 秒定时器提前清掉了）→ 不会执行强制刷新 Refresh(true)");
                    return;
                }

                PreviewDiag.Info("推送", vm.PhoneVM.DiskName,
                    $"操作完成(businessStatus={businessStatus}) → 等 3 秒后执行强制刷新 Refresh(true)");
                // The device stays in the waiting state for 3 seconds before it is reset and
                // force-refreshed. A push that arrives during this delay runs its own copy of this
                // method in parallel.
                await Task.Delay(3000);
                vm.PhoneVM.Phone.businessStatus = 0;
                vm.PhoneVM.IsWaiting = false;
                // 等待操作完成：强制刷新，显示最终成功/失败状态
                await vm.Refresh(isForceRefresh: true);

                vm.BusinessStatus11Button = Visibility.Collapsed;
                vm.BusinessStatus12Button = Visibility.Collapsed;
            }
        }


        /// <summary>
        /// The group list is reloaded before the phone data, and each await finishes before the
        /// next call starts.
        /// </summary>
        public async void ReLoadData()
        {
            await ReGetPhoneGroupList();
            await ReGetPhoneData();
        }

        /// <summary>
        /// 批量模式开启检查
        /// </summary>
        /// <returns></returns>
        private bool SelectTipsAndBatch()
        {
            // Returns true only when batch mode is on and at least one item is selected. If batch
            // mode is off and the user confirms, batch mode is switched on but false is still
            // returned, so the caller stops and the user can pick devices first.
            if (!BatchModeChecked)
            {
                if (VMessageDialogViewModel.ShowDialog("提示",
                        "未选择设备是否切换到选择模式选择设备") != true)
                {
                    return false;
                }

                BatchModeChecked = true;
                PhoneItemBatchMode();
                return false;
            }

            if (!ItemListSelected)
            {
                VMessageDialogViewModel.ShowDialog("提示", "请至少选择一个设备！");
                return false;
            }
            return true;
        }

        // 快速发送文件
        public void OpenFileTransferPopup()
        {
            FileTransferPopup = true;
        }

        // 打开批量操作弹出框
        public void OpenBatchOpPopup()
        {
            BatchOpPopup = true;
        }

        // 打开批量设备管理弹出框
        public void OpenBatchDeviceMgrPopup()
        {
            BatchDeviceMgrPopup = true;
        }

        public void OpenViewModePopup()
        {
            ViewModePopup = true;
        }
        public void OpenViewSizePopup()
        {
            ViewSizePopup = true;
        }
        // 切换设备显示方向
        public void PhoneItemScreenDirectionChanged()
        {
            ViewModePopup = false;
            // Flips between vertical and horizontal and stores the value as an int in user
            // settings, so the choice survives a restart.
            screenDirection = screenDirection == VScreenDirection.Vertical
             ? VScreenDirection.Horizontal
             : VScreenDirection.Vertical;
            V.UserSettings.MultiWinScreenDirection = (int)screenDirection;
            V.UserSettings.Save();
            // lastSizeConfig is reset before the item size is looked up again for the new
            // direction.
            lastSizeConfig = default;
            (double width, double height, _, _, _, _) = GetItemViewSize(ItemViewSizeMode);

            VirItemWidth = width;


            VirItemHeight = height;

            // The new width and height are assigned before ShowItems runs, so the items are laid
            // out with the new size.
            ShowItems();
        }

        /// <summary>
        /// 恢复
        /// </summary>
        /// <param name="list"></param>
        private async void Recovery(List<MachineMonitorItemViewModel> list)
        {
            // ① 只关闭本次操作的设备窗口（不影响本窗口其他设备）
            foreach (MachineMonitorItemViewModel item in list)
            {
                // Each open window for a selected device is closed before the reset request is
                // sent. The close runs through that window's Dispatcher so it happens on its UI
                // thread. Devices not in the list keep their windows.
                if (V.OpenedWindows.TryGetValue(item.PhoneVM.Phone.id, out Window window))
                {
                    window.Dispatcher.Invoke(window.Close);
                }
            }

            // Devices with validTime of zero or less still have their windows closed above, but
            // they are not sent to the API and never enter the waiting state.
            List<MachineMonitorItemViewModel> validItems = list.Where(item => item.PhoneVM.Phone.validTime > 0).ToList();

            // ② 调批量API
            var apiRet = await VLogic.RestoreFactory(validItems.Select(x => x.PhoneVM.Phone.id).ToArray());

            if (apiRet is { success: true })
            {
                // 全部成功 → 重启倒计时等待
                SetRecoveryWaiting(validItems);
                return;
            }

            // Status 10001 means the server rejected some devices. Failed ids are parsed from data
            // and matched on resourceId, although the request itself used Phone.id. Example: 5
            // valid devices and 2 failures gives a dialog with 2 failed and 3 retryable, and after
            // confirmation a second call for the 3.
            if (apiRet?.status == 10001) // 部分云机未授权：分流
            {
                var failedSet = VPartialSupport.ParseFailedIdSet(apiRet.data);
                var failedResIds = VPartialSupport.IntersectFailedResourceIds(validItems.Select(x => x.PhoneVM.Phone.resourceId), failedSet);
                int failedCount = failedResIds.Count;
                List<MachineMonitorItemViewModel> retryItems = validItems.Where(x => !failedSet.Contains(x.PhoneVM.Phone.resourceId)).ToList();
                // If every device failed, there is nothing to retry, so only the no-device dialog
                // is shown.
                if (retryItems.Count == 0)
                {
                    VPartialSupport.ShowNoAvailableDeviceDialog(failedCount, apiRet.status, failedResIds);
                    return;
                }
                // If the user declines the dialog, the method returns with no call, no waiting
                // state and no toast.
                if (VPartialSupport.ShowPartialFailedConfirmDialog(failedCount, retryItems.Count, apiRet.status, failedResIds) != true) return;

                var apiRet2 = await VLogic.RestoreFactory(retryItems.Select(x => x.PhoneVM.Phone.id).ToArray());
                if (apiRet2 is { success: true })
                {
                    SetRecoveryWaiting(retryItems);
                }
                else
                {
                    VToastBox.ShowError(apiRet2?.msg ?? "操作失败");
                }
            }
            else
            {
                VToastBox.ShowError(apiRet?.msg ?? "操作失败");
            }
        }

        /// <summary>
        /// Puts every device into the reset waiting state. After 60 seconds it tries one refresh
        /// per device, then starts a fallback per device that clears any state still left about 600
        /// seconds after the reset was sent.
        /// </summary>
        private async void SetRecoveryWaiting(List<MachineMonitorItemViewModel> list)
        {
            // 每台设备的"恢复等待窗口 ID"——标识本次下发。
            // 批量恢复时多台设备的兜底任务是并发跑的，所以按设备分别记录。
            var epochs = new Dictionary<long, long>(list.Count);
            foreach (MachineMonitorItemViewModel item in list)
            {
                // 诊断：恢复出厂下发成功后的等待态入口
                PreviewDiag.Info("恢复出厂", item.PhoneVM.DiskName,
                    $"批量恢复出厂下发成功 → 置 MountState=1（轮询闸会关闭）+ 等待态 businessStatus=9。字段：{PreviewDiag.Fields(item.PhoneVM.Phone)}");
                // A new epoch is taken for each device before its state changes. The fallback
                // started later compares against this value to tell whether a newer reset has
                // taken over.
                epochs[item.PhoneVM.Phone.id] = BeginRecoveryWait(item.PhoneVM);
                item.MountState = 1;
                item.PhoneVM.IsWaiting = true;
                item.PhoneVM.Phone.businessStatus = 9;
                item.PhoneVM.WaitText = "设备重置中\n预计需要1-3分钟";
            }
            try
            {
                PreviewDiag.Info("恢复出厂", $"共{list.Count}台", "60 秒后统一试挂一次；等待态保留给“操作完成”推送来清");
                await Task.Delay(60 * 1000);
                // 到点试挂一次，不清等待态；等待态由服务端“操作完成”推送来清
                using var semaphore = new SemaphoreSlim(32);
                await Task.WhenAll(list.Select(async x =>
                {
                    if (x.PhoneVM.Phone.businessStatus == 0 && !x.PhoneVM.IsWaiting)
                    {
                        PreviewDiag.Info("恢复出厂", x.PhoneVM.DiskName,
                            "60 秒到点：期间已被服务端推送复位过，跳过本次刷新");
                        return;
                    }
                    PreviewDiag.Info("恢复出厂", x.PhoneVM.DiskName, "60 秒到点：保留等待态，先试挂一次");
                    await semaphore.WaitAsync();
                    // Unlike reboot, the waiting state is left in place here. Only a completion
                    // push or the fallback clears it, and the refresh is not forced.
                    try { await x.Refresh(isForceRefresh: false); }
                    finally { semaphore.Release(); }
                }));

                // 兜底：服务端偶尔漏推送 → 下发后约 600 秒仍未收到推送才强制清掉。
                // 每台都以自己的 id 查自己的哨兵，避免某台的推送被当作另一台清掉
                await Task.WhenAll(list.Select(x => RecoveryWaitFallbackAsync(x, epochs[x.PhoneVM.Phone.id])));
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, nameof(SetRecoveryWaiting));
            }
        }

        private static Task RecoveryWaitFallbackAsync(MachineMonitorItemViewModel item, long epoch)
            => RecoveryWaitFallbackAsync(item.PhoneVM, epoch);

        /// <summary>为指定设备开启一个新的恢复等待窗口，返回其标识。</summary>
        private static long BeginRecoveryWait(PhoneItemViewModel vm)
            => _recoveryEpoch.AddOrUpdate(vm.Phone.id, 1, (_, v) => v + 1);

        /// <summary>
        /// 等待态最终兜底（按设备自己的 id 比较哨兵）：
        /// 仅当本设备的恢复等待窗口没被更新的一次“恢复出厂”覆盖时，
        /// 在下发后约 600 秒（60 秒试挂 + 540 秒）仍未收到“操作完成”推送，才强制清掉等待态并刷新。
        /// </summary>
        private static async Task RecoveryWaitFallbackAsync(PhoneItemViewModel vm, long epoch)
        {
            await Task.Delay(540000);
            // If the id has no entry, the check does not stop the method, and the state is cleared
            // as long as it is still set.
            if (_recoveryEpoch.TryGetValue(vm.Phone.id, out long current) && current != epoch)
            {
                // 自己的哨兵被更新的一次操作覆盖，不是本次的兜底了
                return;
            }
            // The state was already cleared by a completion push or another path, so no extra
            // refresh is needed.
            if (vm.Phone.businessStatus == 0 && !vm.IsWaiting)
            {
                return; // 等待中途已被服务端推送清掉
            }
            PreviewDiag.Info("恢复出厂", vm.DiskName,
                $"下发后 {RecoveryWaitFallbackMs / 1000}s 仍未收到“操作完成”推送 → 兜底清掉等待态并强制刷新");
            // The local status and IsWaiting are reset before the forced refresh, so the refresh
            // does not treat the device as still busy.
            vm.Phone.businessStatus = 0;
            vm.IsWaiting = false;
            await vm.Refresh(isForceRefresh: true);
        }

        // ── 重启 ──
        private async void Reboot(List<MachineMonitorItemViewModel> list)
        {
            foreach (MachineMonitorItemViewModel item in list)
            {
                if (V.OpenedWindows.TryGetValue(item.PhoneVM.Phone.id, out Window window))
                {
                    window.Dispatcher.Invoke(window.Close);
                }
            }

            List<MachineMonitorItemViewModel> validItems = list.Where(item => item.PhoneVM.Phone.validTime > 0).ToList();

            var apiRet = await VLogic.Reboot(validItems.Select(x => x.PhoneVM.Phone.id).ToArray());

            if (apiRet is { success: true })
            {
                SetRebootWaiting(validItems);
                return;
            }

            // Rejected devices are matched by resourceId. Only the remaining devices are sent
            // again, after the user confirms.
            if (apiRet?.status == 10001) // 部分云机未授权：分流
            {
                var failedSet = VPartialSupport.ParseFailedIdSet(apiRet.data);
                var failedResIds = VPartialSupport.IntersectFailedResourceIds(validItems.Select(x => x.PhoneVM.Phone.resourceId), failedSet);
                int failedCount = failedResIds.Count;
                List<MachineMonitorItemViewModel> retryItems = validItems.Where(x => !failedSet.Contains(x.PhoneVM.Phone.resourceId)).ToList();
                if (retryItems.Count == 0)
                {
                    VPartialSupport.ShowNoAvailableDeviceDialog(failedCount, apiRet.status, failedResIds);
                    return;
                }
                if (VPartialSupport.ShowPartialFailedConfirmDialog(failedCount, retryItems.Count, apiRet.status, failedResIds) != true) return;

                var apiRet2 = await VLogic.Reboot(retryItems.Select(x => x.PhoneVM.Phone.id).ToArray());
                if (apiRet2 is { success: true })
                {
                    SetRebootWaiting(retryItems);
                }
                else
                {
                    VToastBox.ShowError(apiRet2?.msg ?? "操作失败");
                }
            }
            else
            {
                VToastBox.ShowError(apiRet?.msg ?? "操作失败");
            }
        }

        /// <summary>
        /// Unlike reset, there is no epoch and no long fallback. After 60 seconds each device still
        /// waiting is cleared and refreshed, up to 32 at a time.
        /// </summary>
        private async void SetRebootWaiting(List<MachineMonitorItemViewModel> list)
        {
            foreach (MachineMonitorItemViewModel item in list)
            {
                item.MountState = 1;
                item.PhoneVM.IsWaiting = true;
                item.PhoneVM.Phone.businessStatus = 8;
                item.PhoneVM.WaitText = "设备重启中\n预计需要1-3分钟";
            }
            try
            {
                await Task.Delay(60 * 1000);
                using var semaphore = new SemaphoreSlim(32);
                await Task.WhenAll(list.Select(async x =>
                {
                    // A completion push that arrived during the 60 seconds already cleared this
                    // device, so it is skipped.
                    if (x.PhoneVM.Phone.businessStatus == 0 && !x.PhoneVM.IsWaiting)
                    {
                        return;
                    }
                    // The state is cleared before waiting for a semaphore slot, so a device
                    // waiting for a slot already shows as not busy.
                    x.PhoneVM.Phone.businessStatus = 0;
                    x.PhoneVM.IsWaiting = false;
                    await semaphore.WaitAsync();
                    try { await x.Refresh(isForceRefresh: false); }
                    finally { semaphore.Release(); }
                }));
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, nameof(SetRebootWaiting));
            }
        }

        /// <summary>
        /// Closes both popups, stores the size mode in user settings, applies the new item size and
        /// scrolls the wrap panel back to the top.
        /// </summary>
        public void ItemViewSizeChange(string mode)
        {
            ViewModePopup = false;
            ViewSizePopup = false;
            ItemViewSizeMode = mode;

            V.UserSettings.ItemViewSizeMode = ItemViewSizeMode;
            V.UserSettings.Save();
            (double width, double height, _, _, _, _) = GetItemViewSize(mode);

            VirItemWidth = width;


            VirItemHeight = height;
            ShowItems();
            // If no VVirtualizingWrapPanel is found under View, the null-conditional skips the
            // scroll reset.
            V.FindVisualChild<VVirtualizingWrapPanel>(View)?.SetVerticalOffset(0);
        }

        /// <summary>
        /// Sends one command to a group through a short-lived control session. It starts the
        /// session, connects to each returned link in turn, sends the command once per connected
        /// link, waits one second and stops the session. It returns true even when some links
        /// failed to connect.
        /// </summary>
        public async ValueTask<bool> OneGroupControl(IList<long> userCardIds, long masterId, string command)
        {
            List<WatsonWebsocket.WatsonWsClient>? clients = null;
            MultiControlModel? model = null;
            try
            {
                var ret = await VLogic.MultiControlStart(userCardIds, masterId);

                if (ret?.IsSuccess != true)
                {
                    Serilog.Log.Error("OneGroupControl Fail：{0}", ret?.msg ?? "");
                    return false;
                }

                model = ret.As<MultiControlModel>();
                // A response with no sessionId returns false before any socket is opened, so there
                // is no session to stop.
                if (string.IsNullOrWhiteSpace(model?.sessionId))
                {
                    return false;
                }

                clients = new List<WatsonWebsocket.WatsonWsClient>();

                foreach (string link in model.links)
                {
                    WatsonWebsocket.WatsonWsClient client = new WatsonWebsocket.WatsonWsClient(
                     new Uri(link), Guid.Empty);
                    clients.Add(client);
                    client.EnableStatistics = false;
                    client.ConfigureOptions(options =>
                    {
                        options.Proxy = null;
                        options.RemoteCertificateValidationCallback =
                            (s, c, h, ssl) => ssl == System.Net.Security.SslPolicyErrors.None;
                        options.DangerousDeflateOptions = null;
                        options.UseDefaultCredentials = false;
                        options.KeepAliveInterval = TimeSpan.FromSeconds(2);
                    });
                    await client.StartAsync();
                    // Each link gets a fixed 500 ms after StartAsync before Connected is checked.
                    // If it is still false, the link is logged and skipped without a retry.
                    await Task.Delay(500);
                    if (client.Connected)
                    {
                        Serilog.Log.Information("OneGroupControl WebSocket发送：{0}", command);
                        // The command is inserted as-is as the value of "data" in a frame of type
                        // "fd", so it must already be valid JSON.
                        await client.SendAsync("{\r\n    \"type\":\"fd\",\r\n    \"data\":" + command + "\r\n}");
                    }
                    else
                    {
                        Serilog.Log.Error("OneGroupControl WebSocket连接失败：{0}", link);
                    }



                }

                // The one-second pause comes before MultiControlStop and after the last send.
                await Task.Delay(1000);
                await VLogic.MultiControlStop(model.sessionId);
                return true;
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, nameof(OneGroupControl));
                // The session is stopped here only if it was opened. Failures before a sessionId
                // existed return false without a stop call.
                if (!string.IsNullOrWhiteSpace(model?.sessionId))
                    await VLogic.MultiControlStop(model.sessionId);
                return false;
            }
            finally
            {
                // The clients are stopped and disposed in both the success and failure paths.
                // Clients that never connected are disposed too.
                clients?.ForEach(client =>
                {
                    client.Stop();
                    client.Dispose();
                });
                clients?.Clear();
                clients = null;
            }
        }

        /// <summary>
        /// 一机一码安装卸载
        /// </summary>
        /// <param name="vms"></param>
        /// <param name="type"></param>
        /// <param name="appPackage"></param>
        /// <returns></returns>
        public async ValueTask<bool> OneGroupControl(IList<MachineMonitorItemViewModel> vms, int type, AppPackageViewModel appPackage)
        {
            // Runs one app action for many devices. It returns true only when the first call
            // succeeds, or when a confirmed retry for the remaining devices succeeds.
            if (vms.Count == 0)
            {
                return false;
            }
            // The caller's type is mapped to the API operation code: 0 gives 3 (uninstall), 1
            // gives 1 (install) and 2 gives 2 (open). Any other type maps to 0 and is refused
            // below.
            int operationType = type switch
            {
                0 => 3,// 卸载
                1 => 1, // 安装
                2 => 2,// 打开
                _ => 0
            };
            if (operationType == 0)
            {
                return false;
            }
            // The request uses userCardId, but the 10001 failure set is matched against
            // resourceId.
            List<long> list = vms.Select(x => x.PhoneVM.Phone.userCardId).ToList();
            // A null package name becomes an empty string, so the API always receives a string.
            string packageName = appPackage.AppPackage.PackageName ?? string.Empty;
            var ret = await VLogic.ClientBatchOperationApp(list, packageName, operationType);

            if (ret?.IsSuccess == true)
            {
                return true;
            }

            if (ret?.status == 10001) // 部分云机未授权：分流
            {
                var failedSet = VPartialSupport.ParseFailedIdSet(ret.data);
                var failedResIds = VPartialSupport.IntersectFailedResourceIds(vms.Select(x => x.PhoneVM.Phone.resourceId), failedSet);
                int failedCount = failedResIds.Count;
                List<MachineMonitorItemViewModel> retryItems = vms.Where(x => !failedSet.Contains(x.PhoneVM.Phone.resourceId)).ToList();
                if (retryItems.Count == 0)
                {
                    VPartialSupport.ShowNoAvailableDeviceDialog(failedCount, ret.status, failedResIds);
                    return false;
                }
                if (VPartialSupport.ShowPartialFailedConfirmDialog(failedCount, retryItems.Count, ret.status, failedResIds) != true) return false;

                var ret2 = await VLogic.ClientBatchOperationApp(
                    retryItems.Select(x => x.PhoneVM.Phone.userCardId).ToList(), packageName, operationType);
                if (ret2?.IsSuccess == true) return true;
                VToastBox.ShowError(ret2?.msg ?? "操作失败");
                return false;
            }

            // Failures other than 10001 are only logged and show no toast. A failed retry after
            // 10001 does show a toast.
            Serilog.Log.Error("ClientBatchOperationApp Fail：{0}", ret?.msg ?? "调用失败");
            return false;
        }

        /// <summary>
        /// Returns true only while sync operation is selected and the current control session names
        /// this userCardId as its master.
        /// </summary>
        public bool IsPaasMaster(long userCardId)
        {
            return SyncOperateSelected && multiControlModel?.paasMasterId == userCardId;
        }

        /// <summary>
        /// A static entry point that reaches the instance through Self. The command is queued only
        /// while sync operation is selected. Otherwise, or when Self is null, it is dropped.
        /// </summary>
        public static void AddWsCommand(string command)
        {
            if (Self == null) return;
            if (Self.SyncOperateSelected)
            {
                Commands.Enqueue(command);
            }
        }

        /// <summary>
        /// Packs the operation fields into a tuple and queues it under the same rules as
        /// AddWsCommand. The name parameter is not stored in the tuple.
        /// </summary>
        public static void AddPaasCommand(int op, int keyCode = 0, string text = null, int action = 0, int x = 0, int y = 0, int w = 0, int h = 0, int id = 0,
            [CallerMemberName] string name = null)
        {
            if (Self == null)
            {
                return;
            }
            if (Self.SyncOperateSelected)
            {
                PaasCommands.Enqueue((op, keyCode, text, action, x, y, w, h, id));
            }
        }

        /// <summary>
        /// 向活跃的同步操作会话添加新设备，不关闭已有连接
        /// </summary>
        public async Task<bool> SyncAddDevice(MachineMonitorItemViewModel vm)
        {
            // An active session with a sessionId is required, because the new device is added to
            // that session rather than to a new one.
            if (!SyncOperateSelected || multiControlModel == null || string.IsNullOrEmpty(multiControlModel.sessionId))
            {
                return false;
            }
            try
            {
                ApiResult<MultiControlModel> apiRet = await ZalveLix.Business.VLogic.MultiControlAdd(new List<long> { vm.PhoneVM.Phone.userCardId }, multiControlModel.sessionId);
                if (apiRet?.IsSuccess != true)
                {
                    VToastBox.ShowWarning(apiRet?.msg ?? "添加设备失败");
                    return false;
                }
                var newModel = apiRet.As<MultiControlModel>();
                if (newModel != null)
                {
                    if (newModel.links?.Count > 0)
                    {
                        // A link is kept only if it is in neither the session's known links nor
                        // newConnectionStates, so a device already connected or still connecting
                        // is not opened twice.
                        var newLinks = newModel.links.Where(link => !multiControlModel.links.Contains(link) && !newConnectionStates.ContainsKey(link)).ToList();
                        foreach (string link in newLinks)
                        {
                            multiControlModel.links.Add(link);
                        }
                        // StartAllConnectionsAsync is started without being awaited, so this
                        // method returns before the new connections are made.
                        if (newLinks.Count > 0)
                            _ = StartAllConnectionsAsync(newLinks, newConnectionStates);
                    }
                    // Partial failures are only logged. The device below is still marked as
                    // synchronized and selected.
                    if (newModel.failList?.Count > 0)
                    {
                        Serilog.Log.Warning("添加设备部分失败: {0}", string.Join(",", newModel.failList));
                    }
                }
                vm.IsSynchronize = true;
                vm.Selected = true;
                // TryAdd keeps one entry per Id, and the count is read back from the map so a
                // repeat add leaves it unchanged.
                PhoneSelectedList.TryAdd(vm.Id, vm);
                SelectedItemCount = PhoneSelectedList.Count;
                return true;
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, nameof(SyncAddDevice));
                VToastBox.ShowWarning("添加设备异常");
                return false;
            }
        }
    }
}
