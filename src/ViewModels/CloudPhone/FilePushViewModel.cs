/*
 * Pushes a set of uploaded files to chosen cloud phones and then polls the push progress. Loaded
 * starts the polling loop and, unless the view is already in push mode, builds the meal-type and
 * group filters and the phone list. The filter handlers call Search to narrow PhoneList into
 * Phones, and the selection handlers keep IsAllSelected, PhoneCount and IsPushEnabled in step.
 * Push sends file ids and selected card ids, confirms and resends to the remaining devices when
 * some fail, and switches to progress mode. Loop filters records by the UserCardIds that Push
 * sets, until Close cancels the shared token source.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using ZalveLix.Business;
using ZalveLix.Foundation.Extensions;
using ZalveLix.Models;
using ZalveLix.Views;

namespace ZalveLix.ViewModels.CloudPhone;

public partial class FilePushViewModel : ViewModelBase
{
    /// <summary>
    /// Set to the most recently constructed instance, so it refers to whichever view model was
    /// created last.
    /// </summary>
    public static FilePushViewModel Self { get; private set; }

    /// <summary>
    /// Push sends these files' Info.id values and Loop polls them; Loop keys a dictionary by id, so
    /// duplicate ids throw there, and the catch logs the error and ends polling.
    /// </summary>
    public List<FileItemViewModel> FileUploadInfoModelList { get; init; } = new();

    public FilePushViewModel()
    {
        Self = this;
        // Created once per instance; Loop checks it on each pass and Close cancels and then
        // disposes it.
        cancellationTokenSource = new();
    }

    [ObservableProperty]
    private string title = "安装应用";

    [ObservableProperty]
    private List<long> userCardIds = new();

    /// <summary>
    /// Three-state value: true when every visible phone is selected, null when only some are, false
    /// when none are.
    /// </summary>
    [ObservableProperty]
    private bool? isAllSelected = false;

    //是否选择设备
    [ObservableProperty]
    private bool isDevice = true;

    /// <summary>
    /// Once true, Loaded returns right after starting Loop, and the view shows progress instead of
    /// device selection.
    /// </summary>
    [ObservableProperty]
    private bool isPush;

    [ObservableProperty]
    private bool isPushEnabled;

    [ObservableProperty]
    private bool isMealTypeOpened;

    [ObservableProperty]
    private bool isPhoneGroupOpened;

    [ObservableProperty]
    private int phoneCount;

    #region 事件

    /// <summary>
    /// 取消循环任务Token
    /// </summary>
    private CancellationTokenSource cancellationTokenSource;

    /// <summary>
    /// Cancelling only stops Loop when it reaches the check at the top of its next pass, which can
    /// be up to three seconds later; the source is disposed two seconds after cancelling.
    /// </summary>
    public async void Close()
    {
        VDialogPageView.Get(View)?.Close();

        cancellationTokenSource.Cancel();

        await Task.Delay(2000);

        cancellationTokenSource.Dispose();
    }

    /// <summary>
    /// 加载
    /// </summary>
    public async void Loaded()
    {
        // Not awaited, so polling runs alongside the loading below and still starts when IsPush
        // makes Loaded return early.
        Loop();

        if (IsPush)
        {
            return;
        }

        var list = V.MealIconList.ToList()
            .Select(x => new MealIconInfoViewModel(x)).ToList();

        list.ForEach(x =>
        {
            x.PhoneTypeName = x.Info.phoneTypeName + "安卓" + x.Info.androidVersion;
        });

        // Sentinel entry with phoneType "-99" stands for all meal types, and Search treats it as
        // no meal filter.
        list.Insert(0, new MealIconInfoViewModel(new()
        {
            phoneType = "-99",
        })
        {
            PhoneTypeName = "所有套餐类型"
        });

        MealIconInfoList = list;

        // Starts on the sentinel, matching the default BuyVipType text.
        CurrentMeal = list[0];

        await LoadPhoneGroupList();

        var apiResult = await VLogic.GetCloudPhoneListAll();

        if (apiResult == null)
        {
            return;
        }

        var phoneList = apiResult.As()?.diskInfo;

        // With no phones, PhoneList and Phones keep their empty defaults.
        if (phoneList == null || phoneList.Count == 0)
        {
            return;
        }

        // PhoneList is the unfiltered master list; Phones is the view that Search rebuilds from
        // it.
        PhoneList = phoneList
       .Select(x => new PhoneItemViewModel(x))
       .ToList();

        Phones = PhoneList
            .ToObservableCollection();
    }

    /// <summary>
    /// 监听推送记录
    /// </summary>
    private async void Loop()
    {
        try
        {
            // Ids and the lookup are built once, so files added to the list later are not polled.
            var ids = FileUploadInfoModelList.Select(x => x.Info.id).ToList();

            var fileById = FileUploadInfoModelList.ToDictionary(x => x.Info.id);

            while (true)
            {
                // Throws OperationCanceledException after Close cancels; the catch below logs it
                // and the loop ends.
                cancellationTokenSource.Token.ThrowIfCancellationRequested();

                var apiResult = await VLogic.GetFilePushRecord(ids, 1, 100);

                var list = apiResult?.As()?.list;

                // An empty or failed reply leaves UploadInfo unchanged and retries after three
                // seconds.
                if (list == null || list.Count == 0)
                {
                    await Task.Delay(3000);
                    continue;
                }

                // UploadInfo is rebuilt from scratch on each non-empty poll.
                UploadInfo.Clear();

                // UserCardIds stays empty until Push runs, so before a push every returned record
                // is shown.
                if (UserCardIds.Count > 0)
                {
                    // Walks backwards so that removing an item does not shift entries not yet
                    // visited. Records for cards outside UserCardIds, or for file ids not in
                    // fileById, are dropped, and each kept record takes its file name from the
                    // local file.
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        var item = list[i];

                        if (!UserCardIds.Contains(item.userCardId))
                        {
                            list.Remove(item);
                            continue;
                        }

                        if (!fileById.TryGetValue(item.userFileId, out var file))
                        {
                            list.Remove(item);
                            continue;
                        }

                        item.fileName = file.Info.fileName;
                    }

                    list.Where(x => UserCardIds.Contains(x.userCardId))
                        .Select(x => new FileItemViewModel(x))
                        .ToList()
                        .ForEach(UploadInfo.Add);
                }
                else
                {
                    // Without a card filter, records keep the server's fileName and are not
                    // checked against fileById.
                    list.Select(x => new FileItemViewModel(x))
                        .ToList()
                        .ForEach(UploadInfo.Add);
                }

                await Task.Delay(3000);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "ZalveLix");
        }
    }
    #endregion

    #region 筛选
    /// <summary>
    /// Both stay null until Loaded sets them, and Search treats null as no filter.
    /// </summary>
    private MealIconInfoViewModel CurrentMeal;

    private PhoneGroupModel CurrentGroup;

    [ObservableProperty]
    private string buyVipType = "所有套餐类型";

    [ObservableProperty]
    private string phoneGroupName = "全部分组";

    [ObservableProperty]
    private List<PhoneItemViewModel> phoneList = new();

    [ObservableProperty]
    private ObservableCollection<PhoneItemViewModel> phones = new();

    [ObservableProperty]
    private ObservableCollection<FileItemViewModel> uploadInfo = new();

    [ObservableProperty]
    private List<MealIconInfoViewModel> mealIconInfoList = new();

    [ObservableProperty]
    private ObservableCollection<PhoneGroupModel> phoneGroupList = new();

    /// <summary>
    /// 加载群控组列表
    /// </summary>
    /// <returns></returns>
    private async Task LoadPhoneGroupList()
    {
        PhoneGroupList.Clear();

        var apiResult = await VLogic.GetMultiWindowMonitorGroupList();

        // If the call fails or "data" cannot be read, only the sentinel below remains.
        PhoneGroupList = new ObservableCollection<PhoneGroupModel>(apiResult?.As<List<PhoneGroupModel>>("data") ?? new());
        PhoneGroupList.Insert(0, new PhoneGroupModel()
        {
            id = -99,
            groupName = "全部分组"
        });
        // Selects the sentinel with id -99, which Search treats as all groups.
        CurrentGroup = PhoneGroupList[0];
    }

    /// <summary>
    /// Closes the dropdown and clears every visible selection before filtering, so no stale
    /// selection carries over to the new group.
    /// </summary>
    public void GroupItemSelected(PhoneGroupModel group)
    {
        IsPhoneGroupOpened = false;
        Phones.ToList().ForEach(x =>
        {
            x.IsSelected = false;
        });

        IsAllSelected = false;
        IsPushEnabled = false;

        PhoneGroupName = group.groupName;

        CurrentGroup = group;

        Search();

        // Recounted over the newly filtered Phones to decide whether Push is enabled.
        PhoneCount = Phones.Count(x => x.IsSelected);

        IsPushEnabled = PhoneCount > 0;
    }
    public void BuyVipTypeItemSelected(MealIconInfoViewModel meal)
    {
        IsMealTypeOpened = false;
        Phones.ToList().ForEach(x =>
        {
            x.IsSelected = false;
        });

        IsAllSelected = false;
        IsPushEnabled = false;

        BuyVipType = meal.PhoneTypeName;

        CurrentMeal = meal;

        Search();

        PhoneCount = Phones.Count(x => x.IsSelected);

        IsPushEnabled = PhoneCount > 0;
    }

    /// <summary>
    /// Applies the group filter and then the meal filter. For example, a group with id 5 keeps only
    /// phones whose groupId is 5, and a real meal entry then also requires both buyVipType and
    /// androidVersion to match.
    /// </summary>
    private void Search()
    {
        var list = CurrentGroup == null || CurrentGroup.id == -99
            ? PhoneList.ToList()
            : PhoneList.Where(x => x.Phone.groupId == CurrentGroup.id).ToList();

        if (CurrentMeal == null || CurrentMeal.Info.phoneType == "-99")
        {
            Phones = list.ToObservableCollection();
        }
        else
        {
            Phones = list.Where(x => (x.Phone.buyVipType == CurrentMeal.Info.phoneType) && (x.Phone.androidVersion == CurrentMeal.Info.androidVersion)).AddRange();
        }
    }

    public void PhoneItemSelected(PhoneItemViewModel model)
    {
        // Toggles the phone, then derives the three-state header: all, some (null) or none.
        model.IsSelected = !model.IsSelected;

        if (Phones.All(x => x.IsSelected))
        {
            IsAllSelected = true;
        }
        else if (Phones.Any(x => x.IsSelected))
        {
            IsAllSelected = null;
        }
        else
        {
            IsAllSelected = false;
        }

        PhoneCount = Phones.Count(x => x.IsSelected);

        IsPushEnabled = PhoneCount > 0;
    }

    public void AllItemSelected()
    {
        // A mixed (null) state becomes false, so every visible phone is deselected; otherwise each
        // phone takes the current IsAllSelected value.
        IsAllSelected ??= false;


        Phones.ToList().ForEach(x =>
        {
            x.IsSelected = (bool)IsAllSelected;
        });

        PhoneCount = Phones.Count(x => x.IsSelected);

        IsPushEnabled = PhoneCount > 0;
    }
    #endregion


    private int btnCount;

    /// <summary>
    /// 推送
    /// </summary>
    public async void Push()
    {
        // Guards against re-entry: btnCount is 1 while a push is running, so clicks during the
        // awaits are ignored.
        if (btnCount > 0)
        {
            return;
        }

        btnCount++;

        try
        {
            List<PhoneItemViewModel> selected = Phones.Where(x => x.IsSelected).ToList();

            // Set before the request, so Loop starts filtering by these cards at once.
            UserCardIds = selected
                .Select(x => x.Phone.id)
                .ToList();

            var ids = FileUploadInfoModelList.Select(x => x.Info.id).ToList();

            var apiResult = await VLogic.CardPushFile(ids, UserCardIds);

            if (apiResult == null)
            {
                VToastViewModel.Show("推送失败");
                return;
            }

            // Status 10001 is handled as a failure for some devices, with the failed resource ids
            // carried in data.
            if (apiResult.status == 10001)
            {
                var failedSet = VPartialSupport.ParseFailedIdSet(apiResult.data);

                if (failedSet.Count == 0)
                {
                    VToastViewModel.Show(apiResult.msg ?? "推送失败");
                    return;
                }

                var failedResourceIds = VPartialSupport.IntersectFailedResourceIds(
                    selected.Select(x => x.Phone.resourceId),
                    failedSet);

                int failedCount = failedResourceIds.Count;

                // Example: three phones are selected and one resourceId is in the failed set, so
                // failedCount is 1 and two phones remain; after confirmation, only those two are
                // pushed again.
                var successful = selected.Where(x => !failedSet.Contains(x.Phone.resourceId)).ToList();

                if (successful.Count == 0)
                {
                    VPartialSupport.ShowNoAvailableDeviceDialog(
                        failedCount,
                        apiResult.status,
                        failedResourceIds,
                        VDialogPageView.Get(View));
                    return;
                }

                // The dialog title depends on whether the current Title contains the install
                // wording.
                string pushConfirmTitle = Title.Contains("安装")
                    ? "批量安装确认"
                    : "批量推送确认";

                bool? pushConfirm = VPartialSupport.ShowPartialFailedConfirmDialog(
                    failedCount,
                    successful.Count,
                    apiResult.status,
                    failedResourceIds,
                    pushConfirmTitle,
                    VDialogPageView.Get(View));

                if (pushConfirm != true)
                {
                    return;
                }

                // Narrowed to the retried cards, so Loop shows only those; a successful retry
                // falls through the IsSuccess check below.
                UserCardIds = successful.Select(x => x.Phone.id).ToList();

                apiResult = await VLogic.CardPushFile(ids, UserCardIds);

                if (apiResult == null || !apiResult.IsSuccess)
                {
                    VToastViewModel.Show(apiResult?.msg ?? "推送失败");
                    return;
                }
            }

            // Handles any other status that is not successful.
            if (!apiResult.IsSuccess)
            {
                VToastViewModel.Show(apiResult.msg ?? "推送失败");
                return;
            }

            // Switches the view from device selection to progress mode.
            IsDevice = false;
            IsPush = true;
            Title = "安装进度";
        }
        catch (Exception e)
        {
            Serilog.Log.Error(e, "FilePush");
        }
        finally
        {
            // Resets on every path, including early returns and exceptions, so the button works
            // again.
            btnCount = 0;
        }
    }
}
