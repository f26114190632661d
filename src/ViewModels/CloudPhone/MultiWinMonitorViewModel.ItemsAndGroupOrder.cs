/*
 * Builds and maintains the phone-monitor list and the group list for the multi-window monitor view
 * model. LoadRawPhoneList fetches phone data, sorts it and creates item view models off the UI
 * thread, then publishes them to RawVMList, PhoneList, phoneItemMap and PhoneItemList, with the
 * new-added tile at the end of the displayed list. LoadPhoneGroupList must run after RawVMList is
 * filled, because it puts those items into groups ordered by a group_order.json file in the user
 * data folder. Selection changes update a concurrent selection map and a three-state select-all
 * flag, while SearchPhone and OrderPhoneList build their results from RawVMList.
 */
using Serilog;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using ZalveLix.Business;
using ZalveLix.Models;
using ZalveLix.Foundation.Enums;

namespace ZalveLix.ViewModels.CloudPhone;

public partial class MultiWinMonitorViewModel : ViewModelBase
{
    /// <summary>
    /// Sorts ascending by a per-phone rank field chosen by phoneItemOrder; NameAsc and any unlisted
    /// value fall through to DiskNameOrderAsc. The rank fields are only read here, so the result
    /// follows whatever values they already hold.
    /// </summary>
    public List<PhoneItemViewModel> OrderPhoneList()
    {
        return this.phoneItemOrder switch
        {
            PhoneItemOrder.NameDesc => RawVMList.OrderBy(x => x.Phone.DiskNameOrderDesc).ToList(),
            PhoneItemOrder.TimeAsc => RawVMList.OrderBy(x => x.Phone.ValidTimeOrderAsc).ToList(),
            PhoneItemOrder.TimeDesc => RawVMList.OrderBy(x => x.Phone.ValidTimeOrderDesc).ToList(),
            PhoneItemOrder.CreateTimeAsc => RawVMList.OrderBy(x => x.Phone.CreateTimeOrderAsc).ToList(),
            PhoneItemOrder.CreateTimeDesc => RawVMList.OrderBy(x => x.Phone.CreateTimeOrderDesc).ToList(),
            _ => RawVMList.OrderBy(x => x.Phone.DiskNameOrderAsc).ToList(),
        };
    }

    #region 数据加载

    /// <summary>
    /// Drag-and-drop move. With [A,B,C,D], moving A onto C removes A to give [B,C,D], C is now at
    /// 1, and 0&lt;=1 puts A at 2: [B,C,A,D]. Moving D onto B gives [A,B,C], B is at 1, and 3&gt;1
    /// puts D at 1: [A,D,B,C].
    /// </summary>
    public void ReorderGroups(MultiWinMonitorGroupViewModel sourceItem, MultiWinMonitorGroupViewModel targetItem)
    {
        if (sourceItem == null || targetItem == null || sourceItem == targetItem)
            return;

        var sourceIndex = PhoneGroupList.IndexOf(sourceItem);
        var targetIndex = PhoneGroupList.IndexOf(targetItem);

        // If either item is not in PhoneGroupList, the list is left untouched.
        if (sourceIndex < 0 || targetIndex < 0) return;

        // 移除源项
        PhoneGroupList.RemoveAt(sourceIndex);

        // 重新计算目标索引（因为移除后索引可能变化）
        targetIndex = PhoneGroupList.IndexOf(targetItem);

        // 根据移动方向插入
        if (sourceIndex <= targetIndex)
        {
            // 向下移动：插入到目标项的后面
            PhoneGroupList.Insert(targetIndex + 1, sourceItem);
        }
        else
        {
            // 向上移动：插入到目标项的前面
            PhoneGroupList.Insert(targetIndex, sourceItem);
        }
    }

    /// <summary>
    /// IsDataLoading stays set for the whole call, and the finally block clears it even on early
    /// return or exception.
    /// </summary>
    async Task LoadRawPhoneList()
    {
        IsDataLoading = true;
        try
        {
            // 清理旧数据
            RawVMList.Clear();

            var list = await GetRawPhoneData();

            // With no phones only the new-added tile is shown; RawVMList stays empty while
            // PhoneList and phoneItemMap keep their previous values.
            if (list.Count == 0)
            {

                PhoneItemList = [NewAddedPhoneVM];
                return;
            }

            (var width, var height, var fontSize, var bHeight, var bSize, var diskNameWidth) = GetItemViewSize(ItemViewSizeMode);

            // 快照所有依赖属性值（避免后台线程访问ViewModel属性）
            var viewSizeMode = ItemViewSizeMode;
            // These copies are read by the code below instead of the live properties, so one load
            // uses a single consistent set of settings.
            var batchMode = BatchModeChecked;
            var syncEnabled = SyncOperateAllEnabled;
            var currentOrder = phoneItemOrder;

            // 批量创建ViewModel并初始化 - 快照属性 + 计算合并
            var (rawVMList, newPhoneItemMap, rawPhoneList) = await Task.Run(() =>
            {
                // Any order value outside the six listed cases produces an empty list, so no
                // phones are shown.
                var sortedList = currentOrder switch
                {
                    PhoneItemOrder.NameAsc => list.OrderBy(x => x.diskName, V.NaturalSortComparer).Select(x => new PhoneItemViewModel(x)).ToList(),
                    PhoneItemOrder.NameDesc => list.OrderByDescending(x => x.diskName, V.NaturalSortComparer).Select(x => new PhoneItemViewModel(x)).ToList(),
                    PhoneItemOrder.TimeAsc => list.OrderBy(x => x.validTime).Select(x => new PhoneItemViewModel(x)).ToList(),
                    PhoneItemOrder.TimeDesc => list.OrderByDescending(x => x.validTime).Select(x => new PhoneItemViewModel(x)).ToList(),
                    PhoneItemOrder.CreateTimeAsc => list.OrderBy(x => x.ctime, V.NaturalSortComparer).Select(x => new PhoneItemViewModel(x)).ToList(),
                    PhoneItemOrder.CreateTimeDesc => list.OrderByDescending(x => x.ctime, V.NaturalSortComparer).Select(x => new PhoneItemViewModel(x)).ToList(),
                    _ => [],
                };

                // 批量预初始化所有ViewModel
                foreach (var item in sortedList)
                {
                    // Marks phones whose id already has an entry in V.OpenedWindows.
                    item.IsOperating = V.OpenedWindows.TryGetValue(item.Phone.id, out _);
                    item.MonitorCreated = InitializeMonitorState;
                }

                // 构建映射表
                var newPhoneItemMap = sortedList.ToImmutableDictionary(x => x.Phone.id);

                return (sortedList, newPhoneItemMap, list);
            });


            // 统一赋值
            RawVMList = rawVMList;
            PhoneList = RawVMList.ToArray();
            phoneItemMap = newPhoneItemMap;

            // 记录当前 sizeConfig 基线
            lastSizeConfig = (width, height, fontSize, bHeight, bSize, diskNameWidth, viewSizeMode);
            // The size and selection settings used by this load are kept as the baseline values.
            lastSelectionConfig = (batchMode, syncEnabled);

            NewAddedItemVM.ConfigureSizeBatch(width, height, fontSize, bHeight, bSize, diskNameWidth, viewSizeMode);

            // 每次切换视图模式都产生一个新的 List<VM> 实例（防止WPF跳过未变化的绑定）
            var fullList = new List<PhoneItemViewModel>(RawVMList) { NewAddedPhoneVM };
            // When IsPhoneAll is false only the new-added tile is listed, even though RawVMList
            // holds every phone.
            PhoneItemList = IsPhoneAll ? fullList.ToArray() : [NewAddedPhoneVM];

            // 设置新增窗口监控的顺序（保持不变）
            NewAddedItemVM.PhoneVM.Phone.DiskNameOrderAsc = NewAddedItemVM.PhoneVM.Phone.ValidTimeOrderAsc =
                NewAddedItemVM.PhoneVM.Phone.CreateTimeOrderAsc = NewAddedItemVM.PhoneVM.Phone.DiskNameOrderDesc =
                NewAddedItemVM.PhoneVM.Phone.ValidTimeOrderDesc = NewAddedItemVM.PhoneVM.Phone.CreateTimeOrderDesc = rawPhoneList.Count + 1;

            // Every order field of the new-added tile was just set to the phone count plus one,
            // for example 7 for 6 phones, so it ranks after all phones. OrderPhone then runs on a
            // thread-pool thread without being awaited, so the load returns before it finishes and
            // its exceptions are not observed here.
            _ = Task.Run(() =>
            {
                OrderPhone(rawPhoneList);
            });
            
        }
        finally
        {
            IsDataLoading = false;
        }
    }

    /// <summary>
    /// 仅负责更新选中的实例的状态  统一配置的时候不触发、仅在批量模式下触发
    /// </summary>
    /// <param name="isSelected"></param>
    /// <param name="monitorItem"></param>
    // 处理选中和未选中状态变化（也检查是否启用）
    private void PhoneSelectedChanged(bool isSelected, MachineMonitorItemViewModel monitorItem)
    {
        // Ignored while SyncOperateSelected is set, and for the new-added tile, which is never put
        // in the selection map.
        if (SyncOperateSelected || monitorItem.IsNewAdded == Visibility.Visible) return;

        if (isSelected)
        {
            // TryAdd fails for an id already in the map, and the Ctrl handling is then skipped
            // too.
            if (PhoneSelectedList.TryAdd(monitorItem.PhoneVM.Phone.id, monitorItem))
            {
                // The equality test matches Control alone; Ctrl combined with another modifier
                // does not match.
                if (Keyboard.Modifiers == ModifierKeys.Control)
                {
                    // 按住Ctrl时，选择当前的，取消之前的选择
                    PhoneSelectedList.Values.ToList().ForEach(item =>
                    {
                        if (item != monitorItem)
                        {
                            item.Selected = false;
                        }
                    });



                }

                
            }
        }
        else
        {
            PhoneSelectedList.TryRemove(monitorItem.PhoneVM.Phone.id, out _);

        }
        SelectedItemCount = PhoneSelectedList.Count;

        // While AllItemSelectedChange is set, only the count is updated. Otherwise AllItemSelected
        // becomes false when nothing is selected, true when the count equals PhoneItemList minus
        // the tile, and null in between: with 4 phones plus the tile, 4 selected gives true and 2
        // gives null.
        if (AllItemSelectedChange)
        {
            return;
        }



        // 全选状态只根据数量判断（排除新增窗口监控项）
        AllItemSelected = PhoneSelectedList.Count <= 0
            ? false
            : PhoneSelectedList.Count == PhoneItemList.Count - 1 ? true : null;
  
    }



    /// <summary>
    /// Rebuilds all groups from scratch, taking each group's members from RawVMList grouped by
    /// groupId; phones whose groupId matches no returned group appear in no group.
    /// </summary>
    async Task LoadPhoneGroupList()
    {
        PhoneGroupList.Clear();
        groupItemMap.Clear();
        var res = await VLogic.GetMultiWindowMonitorGroupList();

        var groupList = res?.As<List<PhoneGroupModel>>("data") ?? [];

        var orderFile = Path.Combine(V.UserDataDir, "group_order.json");
        var savedOrder = new List<GroupOrderData>();

        // Without the file, or if it deserializes to null, the server order is kept.
        if (File.Exists(orderFile))
        {
            var orderJson = await File.ReadAllTextAsync(orderFile);
            savedOrder = orderJson.Json<List<GroupOrderData>>() ?? [];
        }

        // 应用保存的排序
        groupList = ApplySavedOrder(groupList, savedOrder);

        var dict = RawVMList
            .GroupBy(x => x.Phone.groupId)
            .ToDictionary(x => x.Key, x => x.ToList());
        foreach (var item in groupList)
        {
            MultiWinMonitorGroupViewModel groupVM = new()
            {
                GroupId = item.id,
                GroupName = item.groupName,
                UserCards = new ObservableCollection<PhoneItemViewModel>(dict.GetValueOrDefault(item.id) ?? []),
            };
            this.PhoneGroupList.Add(groupVM);
            groupVM.Count = groupVM.UserCards.Count;
        }
        // ToDictionary throws if two groups share a GroupId.
        this.groupItemMap = PhoneGroupList.ToDictionary(x => x.GroupId);

    }

    /// <summary>
    /// Saved [(5,0),(2,1),(9,2)] with server groups [2,5,7] gives group 5 with DisplayOrder 0 and
    /// group 2 with 1, records 9 as deleted, and appends new group 7 with DisplayOrder 2. An empty
    /// saved order returns the server list without setting DisplayOrder.
    /// </summary>
    private List<PhoneGroupModel> ApplySavedOrder(List<PhoneGroupModel> allGroups, List<GroupOrderData> savedOrder)
    {
        if (savedOrder.Count == 0)
            return allGroups;

        var orderedGroups = new List<PhoneGroupModel>();
        var processedIds = new HashSet<int>();

        // 按保存的顺序排序
        var sortedOrder = savedOrder.OrderBy(x => x.Order).ToList();
        var deletedGroupIds = new List<int>();

        foreach (var orderData in sortedOrder)
        {
            var group = allGroups.FirstOrDefault(x => x.id == orderData.GroupId);
            if (group != null)
            {
                group.DisplayOrder = orderData.Order;
                orderedGroups.Add(group);
                processedIds.Add(group.id);
            }
            else
            {
                // 分组已被删除，记录ID以便清理
                deletedGroupIds.Add(orderData.GroupId);
            }
        }

        // 添加没有保存顺序的新分组（放在最后）
        var newGroups = allGroups.Where(x => !processedIds.Contains(x.id)).ToList();
        foreach (var newGroup in newGroups)
        {
            newGroup.DisplayOrder = orderedGroups.Count;
            orderedGroups.Add(newGroup);
        }

        // 清理已删除的分组
        if (deletedGroupIds.Count > 0)
        {
            // The cleanup is started without being awaited, so the ordered list is returned before
            // the file is rewritten.
            CleanupDeletedGroups(deletedGroupIds, savedOrder);
        }

        return orderedGroups;
    }

    /// <summary>
    /// Rewrites group_order.json with only the entries whose group still exists, keeping their
    /// Order values. Being async void, it cannot be awaited, so failures are logged here and not
    /// passed on.
    /// </summary>
    private async void CleanupDeletedGroups(List<int> deletedGroupIds, List<GroupOrderData> savedOrder)
    {
        try
        {
            var cleanedOrder = savedOrder.Where(x => !deletedGroupIds.Contains(x.GroupId)).ToList();

            // No write happens when no entry was removed.
            if (cleanedOrder.Count != savedOrder.Count)
            {
                var orderFile = Path.Combine(V.UserDataDir, "group_order.json");
                var json = cleanedOrder.Json();
                await File.WriteAllTextAsync(orderFile, json);

            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "❌ 清理排序数据失败");
        }
    }

    /// <summary>
    /// Returns phones whose disk name or invariant-formatted resourceId contains any non-blank
    /// term, ignoring case. If every term is blank the result is empty rather than the full list,
    /// and a null diskName can match only through resourceId.
    /// </summary>
    PhoneItemViewModel[] SearchPhone(string[] search)
    {
        // 预处理搜索词：过滤空白项
        var terms = search.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();

        return RawVMList
            .Where(x =>
            {
                var diskName = x.Phone.diskName;
                var resourceId = x.Phone.resourceId.ToString(CultureInfo.InvariantCulture);

                return terms.Any(term =>
                    (diskName?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)
                    || resourceId.Contains(term, StringComparison.OrdinalIgnoreCase));
            })
            .ToArray();
    }

    /// <summary>
    /// Refreshes groups in place without reading the saved order file: groups missing from the
    /// response are removed, existing ones are renamed, and new ones are appended at the end with
    /// no UserCards or Count set.
    /// </summary>
    private async Task ReGetPhoneGroupList()
    {
        // 获取最新的分组数据
        var resGroupList = await VLogic.GetMultiWindowMonitorGroupList();
        var groupList = resGroupList?.As<List<PhoneGroupModel>>("data") ?? [];
        var latestGroupIds = new HashSet<int>(groupList.Select(g => g.id));

        // 遍历当前存储的分组，找到并移除没有的分组
        foreach (var group in PhoneGroupList.Where(g => !latestGroupIds.Contains(g.GroupId)).ToList())
        {
            // A group that is in PhoneGroupList but not in groupItemMap stays in the list.
            if (groupItemMap.TryGetValue(group.GroupId, out var value))
            {
                groupItemMap.Remove(group.GroupId);
                PhoneGroupList.Remove(value);
            }
        }

        // 更新或添加分组
        foreach (var group in groupList)
        {
            if (groupItemMap.TryGetValue(group.id, out var existingGroup))
            {
                existingGroup.GroupId = group.id;
                existingGroup.GroupName = group.groupName;

            }
            else
            {
                var newGroup = new MultiWinMonitorGroupViewModel
                {
                    GroupId = group.id,
                    GroupName = group.groupName,
                };
                groupItemMap.Add(group.id, newGroup);
                PhoneGroupList.Add(newGroup);
            }
        }
    }
    #endregion

}
