/*
 * Drives a dialog for replacing a user's cloud phones with a chosen change package. Loaded fetches
 * meal types, phones, groups and an agreement page at the same time, then selects the first meal
 * icon. That selection chains into VipSelected and AndroidVersionSelected, which filter the
 * phones, build the grouped display list and load package options for the first selectable phone.
 * Phone, group and "all" check states are kept in step through PhoneItemSelected,
 * GroupStateChanged, AllCheckedClick and UpdateAllCheckedState. OkChange validates the choices,
 * and Submit calls the replace API, sending a reduced batch again after a partial failure and
 * opening an order or result dialog.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZalveLix.Business;
using ZalveLix.Foundation.Extensions;
using ZalveLix.Models;
using ZalveLix.Views;

namespace ZalveLix.ViewModels.CloudPhone;

public partial class DeviceChangeViewModel : ViewModelBase
{
    /// <summary>
    /// Each new instance overwrites this. The static IsSelectable reads the sync mode through it,
    /// so before any instance exists expiring phones are judged as if sync were off.
    /// </summary>
    public static DeviceChangeViewModel Self { get; private set; }
    [ObservableProperty]
    private ObservableCollection<PhoneItemViewModel> phones;

    [ObservableProperty]
    private ObservableCollection<PhoneGroupViewModel> phoneGroupList = [];

    [ObservableProperty]
    private IReadOnlyList<object> phoneDisplayList = [];

    [ObservableProperty]
    private List<MealIconInfoViewModel> phoneMealList = [];
    [ObservableProperty]
    private List<ChangePackageModel> changeMealList = [];

    [ObservableProperty]
    private bool isOrderName = true;
    [ObservableProperty]
    private bool isOrderNameDesc;
    [ObservableProperty]
    private bool isOrderTime;
    [ObservableProperty]
    private bool isOrderTimeDesc;
    [ObservableProperty]
    private bool isAndroidVersion;
    [ObservableProperty]
    private bool isBtnEnabled = true;
    [ObservableProperty]
    private string buyVip;
    [ObservableProperty]
    private string diskNameSearch = "";

    /// <summary>
    /// Tri-state set by UpdateAllCheckedState: true when every selectable phone is selected, null
    /// when only some are, false when none are.
    /// </summary>
    [ObservableProperty]
    private bool? allChecked = false;

    [ObservableProperty] private bool isOptionPopup;
    [ObservableProperty] private ObservableCollection<AndroidVersionViewModel> androidVersionList = [];
    [ObservableProperty] private string androidVersion;
    [ObservableProperty] private bool isNoSyncData = true;
    /// <summary>
    /// Set by RdoSyncData. IsSyncData decides which phones may be selected, the confirmation text
    /// and the sync flag sent by Submit.
    /// </summary>
    [ObservableProperty] private bool isSyncData;

	[ObservableProperty] private bool isReasonForReplacementOpenPopup;
	[ObservableProperty] private string reasonForReplacementStr;

	/// <summary>
	/// Receives the submitted phone ids after a direct success without sync, or when the order
	/// dialog opened for status 2300 reports success.
	/// </summary>
	public Action<List<long>> SuccessCallback { get; init; }

    /// <summary>
    /// Holds every phone from Loaded except timed ones. currentPhoneList is the subset for the
    /// current VIP type and Android version, and Phones is a further searched or sorted view of
    /// that subset.
    /// </summary>
    private List<PhoneItemViewModel> phoneList;
    private List<PhoneItemViewModel> currentPhoneList = [];
    private ChangePackageModel.MealUpgradeProductVO selectMeal;
    private List<PhoneGroupModel> phoneGroupModels = [];
    /// <summary>
    /// Caches package lists by phone id, filled by ChangeMealListSelected. Nothing in this class
    /// clears it, so later selections reuse the first list fetched for a phone.
    /// </summary>
    private Dictionary<long, List<ZalveLix.Models.ChangePackageModel>> phoneChangeMealList = [];
    private Dictionary<string, PhoneMealConfigure> phoneMealConfigureDic = [];


    [ObservableProperty] private string searchText = "";
    public DeviceChangeViewModel()
    {
        Self = this;
    }
	/// <summary>
	/// Reason code stored by ReasonForReplacementSelected. Its default of 0 means no reason has
	/// been picked, and OkChange only accepts 1 to 4.
	/// </summary>
	private int reasonForReplacement;

	public void Close()
    {
        ZalveLix.Views.VDialogPageView.Get(View)?.Close();
    }

    /// <summary>
    /// Four requests run concurrently. Only the first three are awaited together, and the agreement
    /// request is awaited last so it cannot hold up the phone list. phoneList and phoneGroupModels
    /// must be set before the first meal icon is selected, because that call filters phoneList and
    /// builds the groups.
    /// </summary>
    public async void Loaded()
    {
        PhoneMealList = V.MealIconListDistinct;
        var mealTask = VLogic.GetMealList(false).AsTask();
        var phoneTask = VLogic.GetCloudPhoneListAll().AsTask();
        var groupTask = VLogic.GetMultiWindowMonitorGroupList().AsTask();
        var instructionsTask = Http.GetAsync<ApiResult>(ApiUri.Agreement + "?agreementCoding=TCGZSJ2024XX", null, default);

        await Task.WhenAll(mealTask, phoneTask, groupTask);

        var mealApi = await mealTask;
        var data = mealApi?.As<MealListModel>("data");
        // ToDictionary throws if two entries share a cloudSetMealType.
        phoneMealConfigureDic = data?.phoneMealConfigureList?.ToDictionary(x => x.cloudSetMealType) ?? new();
        AndroidVersionList = data?.androidVersionList?.Select(x => new AndroidVersionViewModel(x)).ToObservableCollection() ?? [];
        if (AndroidVersionList.Any()) AndroidVersionList[0].IsChecked = true;

        var api = await phoneTask;
        // Stays null when the response carries no disk info. Later callers substitute an empty
        // list.
        phoneList = api?.As()?.diskInfo?
                            .Where(x => !x.IsTimePhone)
                            .Select(x => new PhoneItemViewModel(x))
                            .ToList();

        var apiGroup = await groupTask;
        phoneGroupModels = apiGroup?.As<List<PhoneGroupModel>>("data") ?? [];

        if (PhoneMealList.Count > 0)
        {
            PhoneMealList[0].IsSelected = true;
            VipSelected(PhoneMealList[0]);
        }

        var apiInstructions = await instructionsTask;
        // Only a successful response is passed to LoadHtml, the callback the view assigns to
        // render the page.
        if (apiInstructions.IsSuccess)
        {
            // massiveText 是完整的 html 文档字符串
            var massiveText = apiInstructions.As<string>("content");
            LoadHtml?.Invoke(massiveText ?? "");
        }
    }

    /// <summary>
    /// Earlier selections are cleared and currentPhoneList is emptied before SearchText is reset.
    /// If the search text was not already empty, the change handler then builds an empty list,
    /// which the lines below replace.
    /// </summary>
    public async void AndroidVersionSelected(AndroidVersionViewModel vm)
    {
        AndroidVersion = vm.Version;
        IsNoSyncData = true;
        currentPhoneList.ForEach(x => { x.IsSelected = false; });
        currentPhoneList.Clear();

        SearchText = "";
        AllChecked = false;
        // GetPhoneList reads the version from whichever AndroidVersionList entry is checked, not
        // from vm. VipSelected checks vm before calling here, so the two agree.
        currentPhoneList = GetPhoneList(phoneList ?? [], null);
        Phones = new ObservableCollection<PhoneItemViewModel>(currentPhoneList);
        BuildPhoneGroupList(currentPhoneList);

        if (currentPhoneList.Count > 0)
        {
            // Package options are loaded for just one phone, the first selectable one, and shown
            // for the whole list. When no phone is selectable the options are emptied.
            var model = currentPhoneList.FirstOrDefault(IsSelectable);

            if (model == null)
            {
                ChangeMealList = [];
                return;
            }


            await ChangeMealListSelected(model);
            // After loading, the product whose androidVersion and phoneType match the current
            // choice is marked and becomes selectMeal. If several match, the last one visited
            // wins.
            ChangeMealList.ForEach(x =>
            {
                x.mealUpgradeProductVOList?.ForEach(y =>
                {
                    if (y.androidVersion == vm.Version && BuyVip == y.phoneType)
                    {
                        y.IsSelected = true;
                        selectMeal = y;
                        MealItemSelected(y);
                    }
                    else
                        y.IsSelected = false;
                });
            });
        }
        else ChangeMealList = [];
    }

    public Action<string> LoadHtml { get; internal set; }

    /// <summary>
    /// Resets the phone and version selections for a new VIP type. A version stays visible only
    /// when the type offers it, and IsAndroidVersion becomes true when the type has more than one
    /// entry.
    /// </summary>
    public void VipSelected(MealIconInfoViewModel model)
    {
        currentPhoneList?.ForEach(x => { x.IsSelected = false; });
        AndroidVersionList.ForEach(x => x.IsChecked = false);
        BuyVip = model.Info.phoneType;
        AllChecked = false;
        var list = V.MealIconDictionary[BuyVip];
        IsAndroidVersion = list.Count > 1;

        foreach (var item in AndroidVersionList)
        {
            item.Visible = list.Any(x => item.Version == x.androidVersion) ? Visibility.Visible : Visibility.Collapsed;
        }

        // Cleared so that OkChange refuses to submit until AndroidVersionSelected finds a matching
        // product. If no version matches the icon, the phones are also left unrefreshed.
        selectMeal = null;
        var vm = AndroidVersionList.FirstOrDefault(x => x.Version == model.Info.androidVersion);
        if (vm != null)
        {
            vm.IsChecked = true;
            AndroidVersionSelected(vm);
        }
    }
    /// <summary>
    /// In sync mode, phones with less than a day left are refused, as are phones with opStatus 3.
    /// Otherwise the phone's selection is toggled, and the state of its group and of the "all" box
    /// is recomputed.
    /// </summary>
    public void PhoneItemSelected(PhoneItemViewModel model)
    {
        if (model.Phone.ExpiredLessThan1Day && IsSyncData)
        {
            VToastViewModel.Show(ZalveLix.Views.VDialogPageView.Get(View), "不足24小时的云手机不支持更换设备", null, null, 14, 2000);
            return;
        }
        if (model.Phone.opStatus == 3)
        {
            VToastViewModel.Show(ZalveLix.Views.VDialogPageView.Get(View), "设备维护中", null, null, 14, 2000);
            return;
        }

        model.IsSelected = !model.IsSelected;
        // 更新组状态
        var group = PhoneGroupList.FirstOrDefault(g => g.UserCards.Contains(model));
        group?.CheckedState();
        UpdateAllCheckedState();
    }

    /// <summary>
    /// On a cache miss, fetches the packages for this phone's userCardId, sorts the packages and
    /// each product list with their comparers, and caches the result under Phone.id.
    /// </summary>
    private async Task ChangeMealListSelected(PhoneItemViewModel model)
    {
        if (phoneChangeMealList.TryGetValue(model.Phone.id, out var list))
        {
            ChangeMealList = list;
        }
        else
        {
            var api = await VLogic.GetChangePackageList([model.Phone.userCardId]) ?? [];
            api.Sort(new ChangePackageModelComparer());
            api.ForEach(x =>
            {
                x.mealUpgradeProductVOList?.Sort(new MealUpgradeProductVOComparer());
            });
            ChangeMealList = api;
            phoneChangeMealList[model.Phone.id] = ChangeMealList;
        }

    }



    //更换套餐ItemClick
    public void MealItemSelected(ZalveLix.Models.ChangePackageModel.MealUpgradeProductVO model)
    {
        selectMeal = model;
    }

    /// <summary>
    /// Runs after the binding has already toggled AllChecked. A null value is forced to false, so
    /// clicking from the partial state clears everything. Only selectable phones change, but every
    /// group's box is set.
    /// </summary>
    public void AllCheckedClick()
    {
        if (Phones == null || Phones.Count == 0) return;
        var isChecked = false;
        if (AllChecked == null) AllChecked = isChecked = false;
        else isChecked = AllChecked.Value;
        Phones?.ForEach(x =>
        {
            if (IsSelectable(x))
                x.IsSelected = isChecked;
        });
        foreach (var g in PhoneGroupList)
            g.IsChecked = isChecked;
    }

    public void OpenOptionPopup()
    {
        IsOptionPopup = true;
    }
    /// <summary>
    /// Re-sorts currentPhoneList without a search term, so any active search filter is dropped from
    /// the view while SearchText keeps its text.
    /// </summary>
    public void OrderPhone()
    {
        IsOptionPopup = false;
        var filteredList = GetPhoneList(currentPhoneList);
        Phones = new ObservableCollection<PhoneItemViewModel>(filteredList);
        BuildPhoneGroupList(filteredList);
    }

    /// <summary>
    /// Generated hook that only fires when SearchText actually changes value.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        var filteredList = GetPhoneList(currentPhoneList, value);
        Phones = new ObservableCollection<PhoneItemViewModel>(filteredList);
        BuildPhoneGroupList(filteredList);
    }

    /// <summary>
    /// Keeps phones matching BuyVip and the checked version and, when diskName is given, whose disk
    /// name contains it case-insensitively ("ab" matches "Lab-01"). The first true flag in the
    /// order name, name descending, time, time descending chooses the sort. With no flag set, the
    /// result is empty.
    /// </summary>
    private List<PhoneItemViewModel> GetPhoneList(List<PhoneItemViewModel> raw, string diskName = null)
    {
        var version = AndroidVersionList.FirstOrDefault(x => x.IsChecked)?.Version;

        if (IsOrderName)
        {
            return raw
                 .Where(x =>
                 {
                     if (!string.IsNullOrWhiteSpace(diskName))
                         return x.Phone.buyVipType == BuyVip && x.Phone.androidVersion == version && x.Phone.diskName.ToLower().Contains(diskName.ToLower());
                     return x.Phone.buyVipType == BuyVip && x.Phone.androidVersion == version;
                 })
                 .OrderBy(x => x.Phone.diskName)
                 .ToList();
        }
        if (IsOrderNameDesc)
        {
            return raw
                 .Where(x =>
                 {
                     if (!string.IsNullOrWhiteSpace(diskName))
                         return x.Phone.buyVipType == BuyVip && x.Phone.androidVersion == version && x.Phone.diskName.ToLower().Contains(diskName.ToLower());
                     return x.Phone.buyVipType == BuyVip && x.Phone.androidVersion == version;
                 })
                 .OrderByDescending(x => x.Phone.diskName)
                 .ToList();
        }
        if (IsOrderTime)
        {
            return raw
                 .Where(x =>
                 {
                     if (!string.IsNullOrWhiteSpace(diskName))
                         return x.Phone.buyVipType == BuyVip && x.Phone.androidVersion == version && x.Phone.diskName.ToLower().Contains(diskName.ToLower());
                     return x.Phone.buyVipType == BuyVip && x.Phone.androidVersion == version;
                 })
                 .OrderBy(x => x.Phone.validTime)
                 .ToList();
        }

        if (IsOrderTimeDesc)
        {
            return raw
                 .Where(x =>
                 {
                     if (!string.IsNullOrWhiteSpace(diskName))
                         return x.Phone.buyVipType == BuyVip && x.Phone.androidVersion == version && x.Phone.diskName.ToLower().Contains(diskName.ToLower());
                     return x.Phone.buyVipType == BuyVip && x.Phone.androidVersion == version;
                 })
                 .OrderByDescending(x => x.Phone.validTime)
                 .ToList();
        }
        return new();
    }

    /// <summary>
    /// Only resourceStatus 0 or 2 can be selected. In sync mode, phones with less than a day left
    /// are excluded as well.
    /// </summary>
    private static bool IsSelectable(PhoneItemViewModel x)
    {
        if(x.Phone.ExpiredLessThan1Day)
        {
            if (Self?.IsSyncData ?? false)
                return false;
        }


        return x.Phone.resourceStatus == 0 ||
            x.Phone.resourceStatus == 2;
    }

    // 构建分组数据
    private void BuildPhoneGroupList(List<PhoneItemViewModel> filteredList)
    {
        // Groups follow the order of phoneGroupModels, and empty groups are skipped. A phone whose
        // groupId matches no group model is left out of PhoneDisplayList altogether.
        var phonesByGroup = filteredList.ToLookup(x => x.Phone.groupId);
        var groups = new List<PhoneGroupViewModel>(phoneGroupModels.Count);

        foreach (var group in phoneGroupModels)
        {
            var members = phonesByGroup[group.id].ToList();
            if (members.Count == 0) continue;

            var groupVm = new PhoneGroupViewModel
            {
                GroupId = group.id,
                GroupName = group.groupName,
                UserCards = new ObservableCollection<PhoneItemViewModel>(members),
                Count = members.Count
            };
            groups.Add(groupVm);
        }

        PhoneGroupList = new ObservableCollection<PhoneGroupViewModel>(groups);
        RebuildPhoneDisplayList();
    }

    public void GroupExpandChanged(PhoneGroupViewModel group)
    {
        RebuildPhoneDisplayList();
    }

    /// <summary>
    /// Flattens the groups, putting each group's cards right after it when it is expanded. Example:
    /// groups of 3 and 2 cards with only the first expanded give capacity 5 and the order G1, c, c,
    /// c, G2.
    /// </summary>
    private void RebuildPhoneDisplayList()
    {
        var displayList = new List<object>(
            PhoneGroupList.Count + PhoneGroupList.Sum(x => x.IsExpand ? x.UserCards.Count : 0));

        foreach (var group in PhoneGroupList)
        {
            displayList.Add(group);
            if (group.IsExpand)
            {
                displayList.AddRange(group.UserCards);
            }
        }

        PhoneDisplayList = displayList;
    }

    // 分组选中切换 → 同步组内所有手机状态 
    public void GroupStateChanged(PhoneGroupViewModel group)
    {
        // An indeterminate group state is treated as unchecked.
        bool isChecked = group.IsChecked.GetValueOrDefault();

        foreach (var phone in group.UserCards.Where(IsSelectable))
        {
            if (!phone.Phone.ExpiredLessThan1Day || !IsSyncData)
                phone.IsSelected = isChecked;
        }

        UpdateAllCheckedState();
    }

    /// <summary>
    /// Example: with 3 selectable phones of which 2 are selected, AllChecked becomes null.
    /// Selecting the third makes it true.
    /// </summary>
    private void UpdateAllCheckedState()
    {
        if (currentPhoneList.Where(IsSelectable).Any(x => x.IsSelected))
            AllChecked = currentPhoneList.Where(IsSelectable).All(x => x.IsSelected) ? true : null;
        else
            AllChecked = false;
    }


    /// <summary>
    /// 提交更换
    /// </summary>
    public async void OkChange()
    {
        // Checks run in a fixed order: phones present, at least one selected, a package chosen, a
        // reason between 1 and 4, then a confirmation whose wording depends on the sync mode.
        if (currentPhoneList.Count == 0)
            return;
        var selectedIds = currentPhoneList.Where(x => x.IsSelected).Select(x => x.Phone.id).ToList();
        if (selectedIds.Count == 0)
        {
            VMessageDialogViewModel.ShowDialog(ZalveLix.Views.VDialogPageView.Get(View), "提示", "请选择需要操作的设备");
            return;
        }

        if (selectMeal == null)
        {
            VMessageDialogViewModel.ShowDialog(ZalveLix.Views.VDialogPageView.Get(View), "提示", "请选择更换的套餐类型");
            return;
        }

		if (reasonForReplacement is < 1 or > 4)
		{
			VMessageDialogViewModel.ShowDialog(ZalveLix.Views.VDialogPageView.Get(View), "提示", "请选择更换原因");
			return;
		}

		bool? result = VMessageDialogViewModel.ShowDialog(ZalveLix.Views.VDialogPageView.Get(View), "提示", IsSyncData ? "数据同步无法保证100%成功，请提前备份重要数\n据。整个过程预计10-30分钟（视数据量而\n定），更换后IP地址将改变。" : "设备更换后，将清除全部数据\n确定更换吗？");
        // A dismissed dialog returns null and cancels the submission, just as false does.
        if (!result ?? true) return;
        await Submit(currentPhoneList.Where(x => x.IsSelected).ToList());
    }

    /// <summary>
    /// Sends one replace request for the given phones and acts on the status: 10001 is a partial
    /// failure, 2300 opens an order dialog, 0 is direct success, and anything else shows the
    /// message.
    /// </summary>
    private async ValueTask Submit(List<PhoneItemViewModel> items)
    {
        var ids = items.Select(x => x.Phone.id).ToList();
        var userCardIds = string.Join(',', ids);
        // The sync flag is sent as 1 in sync mode and 0 otherwise.
        ApiResult api = await VLogic.SelectReplaceCloud(ids, selectMeal.id, IsSyncData ? 1 : 0, reasonForReplacement);
        if (api == null)
        {
            VToastViewModel.Show("操作失败", null, null, 14, 2000);
            return;
        }
        if (api.status == 10001)
        {
            // Failed entries are matched against Phone.resourceId, while the request itself sends
            // Phone.id. The remaining phones go through Submit again after confirmation, so each
            // round can shrink the batch further.
            var failedSet = VPartialSupport.ParseFailedIdSet(api.data);
            var failedResourceIds = VPartialSupport.IntersectFailedResourceIds(items.Select(x => x.Phone.resourceId), failedSet);
			var failCount = failedResourceIds.Count;
			var nextBatch = items.Where(x => !failedSet.Contains(x.Phone.resourceId)).ToList();

			if (nextBatch.Count == 0)
			{
				VPartialSupport.ShowNoAvailableDeviceDialog(failCount, api.status, failedResourceIds, VDialogPageView.Get(View));
				return;
			}

			var proceed = VPartialSupport.ShowPartialFailedConfirmDialog(failCount, nextBatch.Count, api.status, failedResourceIds, "批量操作确认", VDialogPageView.Get(View));
			if (proceed != true)
			{
				return;
			}

			await Submit(nextBatch);
			return;
        }
        if (api.status == 2300)
        {
            // This dialog closes first. SuccessCallback is handed to the order view, which decides
            // when to invoke it.
            Close();
            var model = api.As<DeviceChangeOrderModel>("data");
            model.currentCount = ids.Count;
            VDialogPageView.ShowDialog(new Views.CloudPhone.DeviceChangeOrderView(new DeviceChangeOrderViewModel
            {
                Model = model,
                MealId = selectMeal.id,
                MealType = selectMeal.phoneType,
                UserCardIdCount = ids.Count,
                UserCardIds = userCardIds,
				ReasonForReplacement = reasonForReplacement,
                SuccessCallback = () =>
                {
                    SuccessCallback?.Invoke(ids);
				}
        }));


        }
        else if (api.status == 0)
        {
            // In sync mode, when the main content is the multi-window monitor, each submitted
            // phone gets a new business status there. SuccessCallback only runs directly when sync
            // is off.
            if (IsSyncData)
            {
                var view = V.MainWindow.VM.ContentView as ZalveLix.Views.CloudPhone.MultiWinMonitorView;
                if (view is not null && view.ViewModel is not null)
                {
                    ids.ForEach(id =>
                       {
                           view.ViewModel.PhoneBusinessStatus(id, -1, 11);
                       });
                }
            }
            Close();
            VDialogPageView.ShowDialog(new Views.CloudPhone.DeviceChangeResultView(new DeviceChangeResultViewModel
            {
                Model = api.As<DeviceChangeOrderModel>("data"),
            }));
            if (IsNoSyncData)
            {
                SuccessCallback?.Invoke(ids);
            }

        }
        else
        {
            VToastViewModel.Show(api.msg ?? "操作失败", null, null, 14, 2000);
        }
    }


    /// <summary>
    /// 同步数据 1无同步 其他 全部同步
    /// </summary>
    /// <param name="syncMode"></param>
    public void RdoSyncData(int syncMode)
    {
        // Mode 1 re-enables every product. Any other mode turns sync on, deselects phones with
        // less than a day left, marks products with upgradeChangeMode 0 as selected and disables
        // the rest, without changing selectMeal.
        if (syncMode == 1)
        {
            IsNoSyncData = true;
            foreach (var item in ChangeMealList)
            {
                foreach (var product in item.mealUpgradeProductVOList ?? [])
                {
                    product.IsDisable = false;
                }
            }
        }
        else
        {
            IsSyncData = true;
            // 不足1天的不支持更换操作，取消其选中
            currentPhoneList.ForEach(x =>
            {
                if (x.Phone.ExpiredLessThan1Day && x.IsSelected) x.IsSelected = false;

            });

            foreach (var item in ChangeMealList)
            {
                foreach (var product in item.mealUpgradeProductVOList ?? [])
                {
                    if (product.upgradeChangeMode == 0)
                    {
                        product.IsSelected = true;
                    }
                    else
                        product.IsDisable = true;
                }
            }
        }
    }

	public void ReasonForReplacementOpenPopup(System.Windows.Input.MouseEventArgs e)
	{
		// Toggles the reason popup rather than only opening it, so a second click closes it.
		IsReasonForReplacementOpenPopup = !IsReasonForReplacementOpenPopup;

		//当前窗口点击空白打开弹窗处理冒泡事件导致弹窗关闭，这里进行事件冒泡处理
		e.Handled = true;
	}

	/// <summary>
	/// Stores the text for display and the code that OkChange validates and Submit sends, and
	/// closes the popup.
	/// </summary>
	public void ReasonForReplacementSelected(string reason, int reasonCode)
	{
		IsReasonForReplacementOpenPopup = false;
		ReasonForReplacementStr = reason;
		reasonForReplacement = reasonCode;
	}
}
