/*
 * Manages the life of the multi-window phone monitor view model, from loading to teardown. Loaded
 * restores the saved sort order and tile size, stops leftover multi-control sessions recorded in
 * session files, loads phones and groups, then starts a five-minute polling loop. ReGetPhoneData
 * merges a fresh server list into RawVMList and rebuilds phoneItemMap, PhoneList and each group's
 * UserCards before reordering. Group and per-item visibility toggles update groupIds and then call
 * ShowItems, which rebuilds PhoneItemList. Unloaded clears the collections and swaps in empty
 * ones, while the key handlers track Left Shift so that IsShiftState can turn on batch mode.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Web.WebView2.Core;
using Serilog;
using Serilog.Formatting.Json;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Media;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalveLix.Models;
using ZalveLix.WindowViews;
using ZalveLix.ViewModels;
using ZalveLix.Business;
using ZalveLix.Foundation.Enums;

namespace ZalveLix.ViewModels.CloudPhone;

public partial class MultiWinMonitorViewModel : ViewModelBase
{
    /// <summary>
    /// Merges the server list in three passes: it drops view models whose id is no longer listed,
    /// adds or refreshes one per fetched phone, then rebuilds the lookup, the array and the group
    /// memberships. An empty fetch returns at once, so the current list is kept rather than
    /// cleared.
    /// </summary>
    private async ValueTask ReGetPhoneData()
    {
        var list = await GetRawPhoneData();
        if (list.Count == 0) return;
        var newIds = new HashSet<long>();
        foreach (var id in list.Select(x => x.id))
        {
            newIds.Add(id);
        }
        // This list is built with ToList before the loop because the loop removes items from
        // RawVMList. dicVM is built from the full list first and loses each removed id, so later
        // lookups find only phones that remain.
        var removedPhones = RawVMList.Where(x => !newIds.Contains(x.Phone.id)).ToList();
        var dicVM = RawVMList.ToDictionary(x => x.Phone.id);
        foreach (var vm in removedPhones)
        {
            RawVMList.Remove(vm);
            // A null MonitorIfCreated skips deselection, so only monitors that already exist are
            // touched.
            var monitor = vm.MonitorIfCreated;
            if (monitor != null)
                monitor.Selected = false;
            // Removing the id here keeps SelectedItemCount, which is set at the end from
            // PhoneSelectedList, from counting phones that are gone.
            PhoneSelectedList.TryRemove(vm.Phone.id, out _);
            dicVM.Remove(vm.Phone.id);
        }

        var refreshTasks = new List<Task>();
        foreach (var phone in list)
        {
            // This runs for every fetched phone, so a window already open for a phone that is now
            // in status 1 or 2 gets closed on each refresh.
            CloseResourceStatusWindow(phone);
            if (!dicVM.TryGetValue(phone.id, out var vm))
            {
                // InitializeMonitorState is handed over as the MonitorCreated callback, so the
                // monitor gets the current size and selection settings when it is built.
                vm = new PhoneItemViewModel(phone)
                {
                    MonitorCreated = InitializeMonitorState
                };
                // A new phone takes its visibility from its group. Only an IsChecked of exactly
                // false hides it, so a null (indeterminate) group state still shows it. A phone
                // whose group is not in groupItemMap keeps the default.
                if (groupItemMap.TryGetValue(phone.groupId, out var group))
                    vm.IsMonitorVisible = group.IsChecked != false;
                RawVMList.Add(vm);
                dicVM.Add(phone.id, vm);
            }
            else
            {
                vm.Refresh(phone);
            }
            var monitorItem = vm.MonitorIfCreated;
            if (monitorItem != null)
            {
                // Hidden rather than Collapsed keeps the button's layout space in WPF, so tiles
                // with and without these buttons keep the same layout.
                monitorItem.BusinessStatus11Button = phone.businessStatus == 11 ? Visibility.Visible : Visibility.Hidden;
                monitorItem.BusinessStatus12Button = phone.businessStatus == 12 ? Visibility.Visible : Visibility.Hidden;
                // Refresh returns a ValueTask. Only tasks that are not already completed
                // successfully are turned into Tasks, so pending or faulted refreshes are awaited
                // together and any exception reaches this method's caller.
                var task = monitorItem.Refresh();
                if (!task.IsCompletedSuccessfully)
                    refreshTasks.Add(task.AsTask());
            }
        }
        // phoneItemMap and PhoneList are rebuilt as snapshots after all adds and removes, so
        // readers never see a half-updated list.
        phoneItemMap = RawVMList.ToImmutableDictionary(x => x.Phone.id);
        PhoneList = RawVMList.ToArray();
        var dicGroup = RawVMList.GroupBy(x => x.Phone.groupId)
            .ToDictionary(x => x.Key, x => x.ToList());
        foreach (var group in PhoneGroupList)
        {
            // Every group's UserCards is replaced. A group whose last phone was removed gets no
            // entry in dicGroup, so for example group 7 ends up with an empty list and is
            // unchecked.
            group.UserCards = new(dicGroup.GetValueOrDefault(group.GroupId) ?? []);
            if (group.UserCards.Count == 0)
                group.IsChecked = false;
        }
        // The order is applied to the fetched list as it stands, and RefreshOrder then applies it
        // to the display.
        OrderPhone(list);
        RefreshOrder();

        if (refreshTasks.Count > 0)
            await Task.WhenAll(refreshTasks);
        // The count is read after the awaited refreshes, so it reflects the removals made above.
        SelectedItemCount = PhoneSelectedList.Count;
    }

    /// <summary>
    /// Wires the tile's selection callback and applies the current size mode. Synchronized monitors
    /// skip the selection setup so their state is left alone. Other monitors come up selected only
    /// if their id is already in PhoneSelectedList.
    /// </summary>
    private void InitializeMonitorState(MachineMonitorItemViewModel monitorItem)
    {
        monitorItem.PhoneSelectedChanged = PhoneSelectedChanged;
        var (itemW, itemH, fontSize, bHeight, bSize, diskNameWidth) = GetItemViewSize(ItemViewSizeMode);
        monitorItem.ConfigureSizeBatch(itemW, itemH, fontSize, bHeight, bSize, diskNameWidth, ItemViewSizeMode);
        if (!monitorItem.IsSynchronize)
        {
            monitorItem.ConfigureSelectionBatch(BatchModeChecked, SyncOperateAllEnabled, PhoneSelectedList.ContainsKey(monitorItem.Id));
        }
    }

    /// <summary>
    /// 关闭资源-状态窗口
    /// </summary>
    private void CloseResourceStatusWindow(CloudPhoneModel phone)
    {
        // Only resource statuses 1 and 2 close a window; every other status falls through
        // unchanged.
        switch (phone.resourceStatus)
        {
            case 1: //维护
            case 2: //故障
                {
                    Window window;
                    // V.OpenedWindows is keyed by phone id. A missing entry leaves window null,
                    // and the null-conditional call then does nothing. Dispatcher.Invoke runs
                    // Close on the window's own thread.
                    V.OpenedWindows.TryGetValue(phone.id, out window);
                    window?.Dispatcher.Invoke(window.Close);
                }
                break;
        }
    }

    /// <summary>
    /// Refreshes only disk names, and only for phones already in phoneItemMap. Newly fetched phones
    /// are not added. It then reorders using the models in RawVMList rather than the fetched list.
    /// </summary>
    private async void ReGetPhoneName()
    {
        var list = await GetRawPhoneData();
        if (list.Count == 0) return;
        foreach (var phone in list)
        {
            if (phoneItemMap != null && phoneItemMap.TryGetValue(phone.id, out var phoneVM))
            {
                // The name is written to both the view model and its model so that the display and
                // the data used for ordering agree.
                phoneVM.DiskName = phoneVM.Phone.diskName = phone.diskName;
            }
        }
        OrderPhone(RawVMList.Select(x => x.Phone).ToList());
        RefreshOrder();
    }

    public async void Loaded()
    {
        if (V.UserSettings.IsListMoreGroup)
        {
            IsPhoneGroup = true;
        }
        var savedOrder = V.UserSettings.PhoneListOrder;
        // Saved values above 5 fall back to 0; for example, a stored 9 becomes order 0.
        phoneItemOrder = (PhoneItemOrder)(savedOrder > 5 ? 0 : savedOrder);
        // Sets only the toggle that matches the restored order.
        switch (phoneItemOrder)
        {
            case PhoneItemOrder.NameAsc:
                IsNameAsc = true;
                break;
            case PhoneItemOrder.NameDesc:
                IsNameDesc = true;
                break;
            case PhoneItemOrder.TimeAsc:
                IsTimeAsc = true;
                break;
            case PhoneItemOrder.TimeDesc:
                IsTimeDesc = true;
                break;
            case PhoneItemOrder.CreateTimeAsc:
                IsCreateTimeAsc = true;
                break;
            case PhoneItemOrder.CreateTimeDesc:
                IsCreateTimeDesc = true;
                break;
            default:
                break;
        }
        // Only the width and height are needed here, for the virtualized item size.
        var (itemW, itemH, _, _, _, _) = GetItemViewSize(ItemViewSizeMode);
        VirItemWidth = itemW;
        VirItemHeight = itemH;
        // MultiControlStop is async void and is not awaited, so session cleanup runs alongside the
        // phone load that follows.
        MultiControlStop();
        await LoadRawPhoneList();
        LoadPhoneGroupList();
        await Task.Delay(100);
        // LoopPhoneTime is async void as well; it returns to this method at its first await and
        // keeps running on its own.
        LoopPhoneTime();
    }

    /// <summary>
    /// Stops sessions left behind in two kinds of file: the single legacy file and per-process
    /// files. Each file is first claimed by renaming it with this process's id. If two processes
    /// race, only one rename can succeed, and the other skips the file. Any exception that escapes
    /// is logged by the outer catch, which also ends the scan.
    /// </summary>
    private async void MultiControlStop()
    {
        try
        {
            var dir = V.UserDataDir;
            var multiSessionFile = Path.Combine(dir, "multi_control_session.txt");

            if (File.Exists(multiSessionFile))
            {
                var claim = $"{multiSessionFile}.{Environment.ProcessId}.claim";
                try
                {
                    // If another process already moved the file, this throws. The catch below then
                    // tries to move the claim back, which fails harmlessly.
                    File.Move(multiSessionFile, claim);
                    var sessionId = File.ReadAllText(claim).Trim();
                    if (!string.IsNullOrWhiteSpace(sessionId))
                    {
                        var result = await VLogic.MultiControlStop(sessionId);
                        Log.Information("Main - MultiControlStop legacy {sessionid} {msg}", sessionId, result?.msg ?? "");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Main - MultiControlStop legacy");
                    // Putting the file back on failure lets a later load try the stop again.
                    try { File.Move(claim, multiSessionFile); } catch { }
                }
                finally
                {
                    // After a successful move back the claim no longer exists, so this delete is
                    // simply a no-op.
                    try { File.Delete(claim); } catch { }
                }
            }

            foreach (var file in Directory.EnumerateFiles(dir, "multi_control_session_*"))
            {
                var claim = $"{file}.{Environment.ProcessId}.claim";
                try
                {
                    // A failed rename means another process claimed the file first, so it is
                    // skipped.
                    File.Move(file, claim);
                }
                catch
                {
                    continue;
                }

                try
                {
                    // A file owned by another live process is returned under that owner's name and
                    // left alone. For example, multi_control_session_4321.txt with process 4321
                    // running is moved back unchanged. The finally block still runs after
                    // continue.
                    if (TryGetOwnerPid(Path.GetFileName(file), out var ownerPid)
                        && ownerPid != Environment.ProcessId
                        && IsProcessAlive(ownerPid))
                    {
                        var target = Path.Combine(dir, $"multi_control_session_{ownerPid}.txt");
                        File.Move(claim, target);
                        continue;
                    }

                    // Sessions whose owner cannot be parsed, is this process, or has exited are
                    // stopped here. A blank file is skipped and its claim is deleted.
                    var sessionId = File.ReadAllText(claim).Trim();
                    if (string.IsNullOrWhiteSpace(sessionId))
                        continue;
                    var result = await VLogic.MultiControlStop(sessionId);
                    Log.Information("Main - MultiControlStop {sessionid} {msg}", sessionId, result?.msg ?? "");
                }
                catch
                {
                    // On failure the file is restored so it can be retried, and the rethrow lets
                    // the outer catch log it and stop the scan.
                    try { File.Move(claim, file); } catch { }
                    throw;
                }
                finally
                {
                    try { File.Delete(claim); } catch { }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Main - MultiControlStop");
        }
    }

    /// <summary>
    /// Reads the digits between the prefix and the first dot that follows it. For example,
    /// "multi_control_session_4321.txt" yields 4321. A name with no dot after the prefix, or with
    /// non-numeric text there, returns false with pid set to 0.
    /// </summary>
    private static bool TryGetOwnerPid(string fileName, out int pid)
    {
        pid = 0;
        const string prefix = "multi_control_session_";
        if (!fileName.StartsWith(prefix, StringComparison.Ordinal))
            return false;
        var end = fileName.IndexOf('.', prefix.Length);
        if (end < 0)
            return false;
        return int.TryParse(fileName.AsSpan(prefix.Length, end - prefix.Length), out pid);
    }

    /// <summary>
    /// Any exception of these two types counts as not alive. ArgumentException is what
    /// GetProcessById throws when no process has that id. The Process handle is disposed either
    /// way.
    /// </summary>
    private static bool IsProcessAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Recreates the session file and keeps its stream open for the whole session, with other
    /// handles allowed only to read. WriteThrough and Flush(flushToDisk: true) push the id to disk
    /// at once, so it is still readable after a crash. A null id writes an empty file.
    /// </summary>
    private void SaveMultiControlSession(string sessionId)
    {
        try
        {
            sessionFileStream?.Dispose();
            sessionFileStream = new FileStream(
                MultiControlSessionFile,
                FileMode.Create,
                FileAccess.Write,
                FileShare.Read,
                bufferSize: 4096,
                options: FileOptions.WriteThrough);
            var bytes = System.Text.Encoding.UTF8.GetBytes(sessionId ?? "");
            sessionFileStream.Write(bytes, 0, bytes.Length);
            sessionFileStream.Flush(flushToDisk: true);
        }
        catch (Exception e)
        {
            Log.Error(e, "SaveMultiControlSession");
        }
    }

    /// <summary>
    /// The stream is disposed before the delete because this process's own open handle would
    /// otherwise block File.Delete.
    /// </summary>
    private void CloseMultiControlSessionFile()
    {
        try
        {
            sessionFileStream?.Dispose();
            sessionFileStream = null;
            System.IO.File.Delete(MultiControlSessionFile);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "CloseMultiControlSessionFile");
        }
    }

    /// <summary>
    /// Ends any sync operation through Self before Self is cleared. The collections are emptied and
    /// then replaced with new instances, so anything still holding the old ones sees them empty.
    /// Setting phoneItemMap to null makes later lookups here skip. The search debounce is cancelled
    /// and then disposed.
    /// </summary>
    public void Unloaded()
    {
        if (SyncOperateSelected)
        {
            Self?.SyncOperate(1);
        }
        SyncOperateSelected = false;
        Self = null;
        CloseMultiControlSessionFile();
        MovePhoneList.Clear();
        RawVMList.Clear();
        PhoneGroupList.Clear();
        groupItemMap.Clear();
        MovePhoneList = new();
        PhoneList = Array.Empty<PhoneItemViewModel>();
        RawVMList = new List<PhoneItemViewModel>();
        PhoneGroupList = new ObservableCollection<MultiWinMonitorGroupViewModel>();
        groupItemMap = new Dictionary<int, MultiWinMonitorGroupViewModel>();
        phoneItemMap = null;
        searchDebounceCancellation?.Cancel();
        searchDebounceCancellation?.Dispose();
        searchDebounceCancellation = null;
        HttpImage.RemoveHttps();
    }
    /// <summary>
    /// The loop checks View.IsLoaded only at the top of each pass. Each pass counts statuses, waits
    /// five minutes, fetches server time, and then marks overdue items.
    /// </summary>
    public async void LoopPhoneTime()
    {
        var _5min = TimeSpan.FromMinutes(5);

        while (View?.IsLoaded ?? false)
        {
            GetPhoneStatusCount();
            await Task.Delay(_5min);
            V.ServerTime = await VLogic.GetServerSystemTime();
            foreach (var item in PhoneItemList)
            {
                // Items whose exceptTime does not parse are skipped. The overdue flag is only ever
                // set to true here, never cleared.
                if (DateTime.TryParse(item.PhoneVM.Phone.exceptTime, out var exceptDate))
                {
                    item.PhoneVM.OnExceptTimeStrChanged();
                    if (V.ServerTime > exceptDate)
                    {
                        item.PhoneVM.Phone.overdue = true;
                        item.IsOverdue();
                    }
                }
            }
        }
    }

    /// <summary>
    /// F5 triggers a refresh. Left Ctrl is swallowed without changing any state. Only Left Shift is
    /// tracked, so Right Shift leaves isShift unchanged.
    /// </summary>
    public void KeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.F5)
        {
            Refresh();
            e.Handled = true;
        }
        else if (e.Key == Key.LeftCtrl)
        {
            e.Handled = true;
        }
        else if (e.Key == Key.LeftShift)
        {
            isShift = true;
            e.Handled = true;
        }
    }

    public void KeyUp(KeyEventArgs e)
    {
        if (e.Key == Key.LeftCtrl)
        {
            e.Handled = true;
        }
        else if (e.Key == Key.LeftShift)
        {
            isShift = false;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Returns true only when Shift is held and batch mode was off, and turns batch mode on as a
    /// side effect. While batch mode is already on it returns false.
    /// </summary>
    public bool IsShiftState()
    {
        if (isShift && !BatchModeChecked)
        {
            BatchModeChecked = true;
            PhoneItemBatchMode();
            return true;
        }
        return false;
    }

    /// <summary>
    /// With IsPhoneAll the filter runs over RawVMList; otherwise it runs only over phones listed in
    /// the groups' UserCards. Matches are made visible and passed to ShowItems. Without a
    /// condition, everything in scope is made visible and ShowItems picks its default list.
    /// </summary>
    private void ShowPhoneStateList(Func<PhoneItemViewModel, bool>? condition = null)
    {
        if (IsPhoneAll)
        {
            if (condition != null)
            {
                var purview = new List<PhoneItemViewModel>();
                foreach (var item in RawVMList)
                {
                    if (condition(item))
                    {
                        item.Visible = Visibility.Visible;
                        purview.Add(item);
                    }
                    else
                    {
                        item.Visible = Visibility.Collapsed;
                    }
                }
                ShowItems(purview);
            }
            else
            {
                foreach (var item in RawVMList)
                {
                    item.Visible = Visibility.Visible;
                }
                ShowItems();
            }
        }
        else
        {
            if (condition != null)
            {
                var purview = new List<PhoneItemViewModel>();
                foreach (var group in PhoneGroupList)
                {
                    foreach (var item in group.UserCards)
                    {
                        if (condition(item))
                        {
                            item.Visible = Visibility.Visible;
                            purview.Add(item);
                        }
                        else
                        {
                            item.Visible = Visibility.Collapsed;
                        }
                    }
                }
                ShowItems(purview);

            }
            else
            {
                foreach (var group in PhoneGroupList)
                {
                    foreach (var item in group.UserCards)
                    {
                        item.Visible = Visibility.Visible;
                    }
                }
                ShowItems();
            }
        }
    }

    public void AllFaultSelectedState()
    {
        // The fault, maintenance and expiring filters are exclusive: each method clears the other
        // two flags before filtering.
        IsMaintain = false;
        IsExpiring = false;
        if (IsFault)
        {
            ShowPhoneStateList(x => x.Phone.resourceStatus == 2);
        }
        else
        {
            ShowPhoneStateList();
        }
    }
    public void AllMaintainState()
    {
        IsFault = false;
        IsExpiring = false;
        if (IsMaintain)
        {
            ShowPhoneStateList(x => x.Phone.resourceStatus == 1);
        }
        else
        {
            ShowPhoneStateList();
        }
    }

    public void AllExpireSelectedState()
    {
        IsFault = false;
        IsMaintain = false;
        if (IsExpiring)
        {
            ShowPhoneStateList(x =>
            {
                // residueTime in seconds takes priority; exceptTime is used only when validTime is
                // positive. For example, residueTime 172800 gives 2 days, which counts when
                // authPhone is "0" and the phone is not a time phone. A phone with neither value,
                // or with an unparsable date, keeps zero and so counts as expiring.
                var expireTime = TimeSpan.Zero;
                if (x.Phone.residueTime > 0)
                {
                    expireTime = TimeSpan.FromSeconds(x.Phone.residueTime);
                }
                else if (x.Phone.validTime > 0)
                {
                    DateTime.TryParse(x.Phone.exceptTime, out var exceptDate);
                    if (exceptDate != DateTime.MinValue)
                    {
                        expireTime = exceptDate - DateTime.Now;
                    }
                }
                return expireTime.TotalDays <= 3 && x.Phone.authPhone == "0" && !x.Phone.IsTimePhone;
            });
        }
        else
        {
            ShowPhoneStateList();
        }
    }

    /// <summary>
    /// Does nothing if the mode is unchanged. In group batch mode with a selection, it makes
    /// selected phones visible and expands and registers each group that holds at least one of
    /// them.
    /// </summary>
    public void ShowItems(string mode)
    {
        if (mode == currentMode) return;
        currentMode = mode;

        if (IsPhoneGroup && BatchModeChecked && PhoneSelectedList.Count > 0)
        {
            var selectedPhoneIds = new HashSet<long>(PhoneSelectedList.Keys);
            foreach (var group in PhoneGroupList)
            {
                if (group.UserCards == null || group.UserCards.Count == 0)
                    continue;
                if (!group.UserCards.Any(x => selectedPhoneIds.Contains(x.Phone.id)))
                    continue;

                foreach (var phone in group.UserCards)
                {
                    if (selectedPhoneIds.Contains(phone.Phone.id))
                        phone.IsMonitorVisible = true;
                }
                group.UpdateMonitorVisibility();
                if (!groupIds.Contains(group.GroupId))
                    groupIds.Add(group.GroupId);
                group.IsExpand = true;
                // NaN height lets WPF size the group panel to its content; collapsed groups use
                // 36.
                group.StackPanelHeight = double.NaN;
            }
        }
        ShowItems();
    }

    /// <summary>
    /// Monitors are reconfigured only when the size or selection settings differ from the cached
    /// last values. The source list is chosen by priority: the given list, then search results,
    /// then all phones, then visible phones of checked groups, else empty. NewAddedPhoneVM is
    /// always appended last.
    /// </summary>
    public void ShowItems(IEnumerable<PhoneItemViewModel>? phones = null)
    {
        var (itemW, itemH, fontSize, bHeight, bSize, diskNameWidth) = GetItemViewSize(ItemViewSizeMode);
        var currentSizeConfig = (itemW, itemH, fontSize, bHeight, bSize, diskNameWidth, ItemViewSizeMode);
        var currentSelectionConfig = (BatchModeChecked, SyncOperateAllEnabled);
        if (lastSizeConfig != currentSizeConfig || lastSelectionConfig != currentSelectionConfig)
        {
            foreach (var item in RawVMList)
            {
                if (item.MonitorIfCreated is { } monitorItem)
                {
                    monitorItem.ConfigureSizeBatch(itemW, itemH, fontSize, bHeight, bSize, diskNameWidth, ItemViewSizeMode);
                    if (!monitorItem.IsSynchronize && monitorItem.IsSelectedMode != BatchModeChecked)
                    {
                        monitorItem.IsSelectedMode = BatchModeChecked;
                    }
                }
            }
            NewAddedItemVM.ConfigureSizeBatch(itemW, itemH, fontSize, bHeight, bSize, diskNameWidth, ItemViewSizeMode);
            lastSizeConfig = currentSizeConfig;
            lastSelectionConfig = currentSelectionConfig;
        }

        List<PhoneItemViewModel> purview;
        if (phones != null)
        {
            purview = phones.ToList();
        }
        else if (IsSearchArea)
        {
            purview = SearchPhoneList.ToList();
        }
        else if (IsPhoneAll)
        {
            purview = new(RawVMList);
        }
        else if (IsPhoneGroup && groupIds?.Count > 0)
        {
            purview = RawVMList.Where(x => groupIds.Contains(x.Phone.groupId) && x.IsMonitorVisible).ToList();
        }
        else
        {
            purview = new();
        }

        if (IsPhoneGroup && BatchModeChecked && PhoneSelectedList.Count > 0)
        {
            // In group batch mode, selected phones missing from the list are added, deduplicated
            // by id, so a selection stays on screen.
            var seen = new HashSet<long>(purview.Select(x => x.Phone.id));
            foreach (var item in PhoneSelectedList.Values)
            {
                if (seen.Add(item.PhoneVM.Phone.id))
                {
                    purview.Add(item.PhoneVM);
                }
            }
        }

        purview.Add(NewAddedPhoneVM);
        PhoneItemList = purview.ToArray();
    }

    /// <summary>
    /// Unchecking a group hides its phones, collapses the group to 36 and drops its id from
    /// groupIds. In sync mode the main device stays visible and nothing is deselected. Checking a
    /// group shows its phones and expands it.
    /// </summary>
    public void GroupStateChanged(MultiWinMonitorGroupViewModel model)
    {
        if (model.UserCards == null || model.UserCards.Count == 0)
            return;
        if (!(model.IsChecked ?? false))
        {
            if (SyncOperateSelected)
            {
                var mainPhoneVM = MainMonitorSyncVM?.PhoneVM;
                // Counts selected phones outside this group, other than the main device, that are
                // still visible. If none would remain, the warning says sync needs at least one
                // controlled device shown, and the group is re-checked.
                if (PhoneSelectedList.Values.Where(p => p.PhoneVM != mainPhoneVM && p.PhoneVM.IsMonitorVisible).Count(p => !model.UserCards.Contains(p.PhoneVM)) < 1)
                {
                    VToastBox.ShowWarning("同步操作最少需要一台被控设备显示");
                    model.IsChecked = true;
                    return;
                }

                foreach (var item in model.UserCards)
                {
                    if (item != mainPhoneVM)
                        item.IsMonitorVisible = false;
                }
                model.UpdateMonitorVisibility();
            }
            else
            {
                foreach (var item in model.UserCards)
                {
                    item.IsMonitorVisible = false;
                }
                model.IsChecked = false;
            }
            groupIds.Remove(model.GroupId);
            model.IsExpand = false;
            model.StackPanelHeight = 36;
            if (!SyncOperateSelected)
            {
                foreach (var item in model.UserCards)
                {
                    if (phoneItemMap != null && phoneItemMap.TryGetValue(item.Phone.id, out var phoneVM) && PhoneSelectedList.ContainsKey(item.Phone.id))
                    {
                        phoneVM.Selected = false;
                    }
                }
            }
        }
        else
        {
            foreach (var item in model.UserCards)
            {
                item.IsMonitorVisible = true;
            }
            if (!groupIds.Contains(model.GroupId))
                groupIds.Add(model.GroupId);
            model.IsExpand = true;
            model.StackPanelHeight = double.NaN;
        }
        ShowItems();
    }

    /// <summary>
    /// In sync mode, hiding is undone for the main device, for a device with an open streaming
    /// window, or when no other selected, visible, controlled device would remain. The count runs
    /// after the item is already hidden.
    /// </summary>
    public void ItemMonitorVisibilityChanged(PhoneItemViewModel item)
    {
        if (SyncOperateSelected && !item.IsMonitorVisible)
        {
            var mainPhoneVM = MainMonitorSyncVM?.PhoneVM;
            if (item == mainPhoneVM)
            {
                item.IsMonitorVisible = true;
                VToastBox.ShowWarning("不能取消主控设备的显示");
                return;
            }
            if (V.OpenedWindows.ContainsKey(item.Phone.id))
            {
                item.IsMonitorVisible = true;
                VToastBox.ShowWarning("不能隐藏正在推流的设备");
                return;
            }
            if (PhoneSelectedList.ContainsKey(item.Phone.id) && PhoneSelectedList.Values.Where(p => p.PhoneVM != mainPhoneVM && p.PhoneVM.IsMonitorVisible).Count() < 1)
            {
                item.IsMonitorVisible = true;
                VToastBox.ShowWarning("同步操作最少需要一台被控设备显示");
                return;
            }
        }
        // A phone that belongs to no group returns here without calling ShowItems.
        var group = PhoneGroupList.FirstOrDefault(g => g.UserCards?.Contains(item) ?? false);
        if (group == null) return;

        group.UpdateMonitorVisibility();
        // A hidden, selected phone is deselected, unless it is synchronized, in which case the
        // hide is undone instead.
        if (!item.IsMonitorVisible && phoneItemMap != null && phoneItemMap.TryGetValue(item.Phone.id, out var phoneVM) && PhoneSelectedList.ContainsKey(item.Phone.id))
        {
            if (phoneVM.IsSynchronize)
            {
                item.IsMonitorVisible = true;
                return;
            }

            phoneVM.Selected = false;
            PhoneSelectedList.TryRemove(item.Phone.id, out _);
            SelectedItemCount = PhoneSelectedList.Count;
        }
        // The group stays in groupIds while any of its cards is visible, and leaves it when none
        // are.
        if (group.UserCards.Any(x => x.IsMonitorVisible))
        {
            if (!groupIds.Contains(group.GroupId))
                groupIds.Add(group.GroupId);
        }
        else
        {
            groupIds.Remove(group.GroupId);
        }
        ShowItems();
    }
}
