/*
 * Drives a dialog that sends the selected cloud phones to another phone number. LoadPhones fills
 * rawPhoneList and the group models, and PhoneList and PhoneGroupList are rebuilt from them after
 * each search or sort. Selection is tracked at three levels: the all checkbox, the group
 * checkboxes and the single items. Every selection change recounts SelectedCount and calls Verify,
 * which enables the button. Ok submits the selected ids and retries the request with the remaining
 * phones when the server reports that some failed. The record tab loads transfer records in pages
 * of 500.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalveLix.Foundation.Enums;
using ZalveLix.Foundation.Extensions;
using ZalveLix.Views;
using ZalveLix.Views.CloudPhone;
using ZalveLix.WindowViews;
using ZalveLix.Business;
using ZalveLix.Models;

namespace ZalveLix.ViewModels.CloudPhone;

public partial class TransferPhoneViewModel : ViewModelBase
{
    [ObservableProperty] private string toPhone = "";
    [ObservableProperty] private string searchText = "";
    /// <summary>
    /// Tri-state: true when every listed phone is selected, null when only some are, false when
    /// none are.
    /// </summary>
    [ObservableProperty] private bool? isAllSelected = false;
    [ObservableProperty] private bool isBtn;
    [ObservableProperty] private bool isRecord;
    /// <summary>
    /// Starts true, and any change to it reloads the phone list; IsRecord works the same way for
    /// the records.
    /// </summary>
    [ObservableProperty] private bool isNoRecord = true;
    [ObservableProperty] private bool isNameAsc = true;
    [ObservableProperty] private bool isClear;
    [ObservableProperty] private bool isNoClear;
    [ObservableProperty] private bool isOrderPopup;
    [ObservableProperty] private bool isTimeAsc;
    [ObservableProperty] private bool isTimeDesc;
    [ObservableProperty] private bool isNameDesc;
    [ObservableProperty] private bool isCreateTimeAsc;
    [ObservableProperty] private bool isCreateTimeDesc;
    [ObservableProperty] private int selectedCount;
    /// <summary>
    /// Remembered so that a new search re-sorts with the order the user last chose.
    /// </summary>
    private PhoneItemOrder itemOrder;
    [ObservableProperty] private ObservableCollection<PhoneItemViewModel> phoneList = [];
    [ObservableProperty] private ObservableCollection<PhoneGroupViewModel> phoneGroupList = [];
    [ObservableProperty] private ObservableCollection<TransferRecodeModel> recordList = [];
    /// <summary>
    /// Unfiltered master list. PhoneList and the groups hold these same item instances, so an
    /// IsSelected flag set through one of them shows in all of them.
    /// </summary>
    private List<PhoneItemViewModel> rawPhoneList = [];
    private List<PhoneGroupModel> phoneGroupModels = [];
    /// <summary>
    /// One-based page number for the records; LoadRecord resets it to 1.
    /// </summary>
    private int pageIndex = 1;

    public static TransferPhoneViewModel? Self { get; private set; }
    public PasswordBox? PasswordBox { get; set; }
    /// <summary>
    /// Phone ids to preselect on load. Each id that matches is removed from this list, so a later
    /// LoadPhones, such as the one after a transfer, does not select it again.
    /// </summary>
    public List<long>? DefaultSelectIdList { get; init; }

    public TransferPhoneViewModel()
    {
        Self = this;
    }

    public void Loaded()
    {
        if (PasswordBox != null)
        {
            // Typing in the password box checks the button state again.
            PasswordBox.PasswordChanged += (_, e) => Verify();
        }
        LoadPhones();
    }

    public void Close()
    {
        VDialogPageView.Get(View)?.Close();
    }

    public void OpenListOrderPopup()
    {
        IsOrderPopup = true;
    }

    private ObservableCollection<PhoneItemViewModel> GetPhoneList(string? nameOrId, PhoneItemOrder order)
    {
        // The match ignores case and is tested against diskName or the resourceId as text. For
        // example, "12" matches resourceId 51234.
        var phoneList = string.IsNullOrWhiteSpace(nameOrId)
            ? rawPhoneList
            : rawPhoneList.Where(x => (x.Phone.diskName?.ToLower().Contains(nameOrId!.ToLower()) ?? false) || x.Phone.resourceId.ToString().Contains(nameOrId!.ToLower())).ToList();

        // Any order value not listed here keeps rawPhoneList in its load order.
        return order switch
        {
            PhoneItemOrder.NameDesc => phoneList.OrderByDescending(x => x.Phone.diskName).ToObservableCollection(),
            PhoneItemOrder.TimeAsc => phoneList.OrderBy(x => x.Phone.validTime).ToObservableCollection(),
            PhoneItemOrder.TimeDesc => phoneList.OrderByDescending(x => x.Phone.validTime).ToObservableCollection(),
            PhoneItemOrder.CreateTimeAsc => phoneList.OrderBy(x => x.Phone.ctime).ToObservableCollection(),
            PhoneItemOrder.CreateTimeDesc => phoneList.OrderByDescending(x => x.Phone.ctime).ToObservableCollection(),
            _ => phoneList.ToObservableCollection()
        };
    }

    private void Verify()
    {
        // The button is enabled only when ToPhone passes IsPhone, at least one phone is selected
        // and the password passes IsVerifyCode.
        IsBtn = ToPhone.IsPhone() && SelectedCount > 0 && PasswordBox?.Password.IsVerifyCode() == true;
    }

    public void PhoneListOrder(int mode)
    {
        IsOrderPopup = false;
        // The mode is cast straight from the view's int. Unlike a search, sorting leaves the
        // selection as it is.
        itemOrder = (PhoneItemOrder)mode;
        PhoneList = GetPhoneList(SearchText, itemOrder);
        BuildPhoneGroupList(PhoneList.ToList());
    }

    private async void LoadPhones()
    {
        SelectedCount = 0;
        IsAllSelected = false;
        // If the card request fails, the method returns here with the selection cleared and the
        // old lists still shown.
        var userCardApi = await VLogic.GetCommonUserCard();
        if (userCardApi == null || !userCardApi.IsSuccess) return;
        var groupApi = await VLogic.GetMultiWindowMonitorGroupList();
        // If the group request fails, the group list ends up empty, but the phones still appear in
        // PhoneList.
        phoneGroupModels = groupApi?.As<List<PhoneGroupModel>>("data") ?? [];
        rawPhoneList.Clear();
        var count = 0;
        userCardApi.As()?.ForEach(x =>
        {
            var item = new PhoneItemViewModel(x);
            rawPhoneList.Add(item);
            // For example, 5 phones with 2 preset ids give count 2, so IsAllSelected becomes null.
            // With no phones at all, 0 == 0 sets it to true.
            if (DefaultSelectIdList != null && DefaultSelectIdList.Any(c => c == x.id))
            {
                count++;
                item.IsSelected = true;
                DefaultSelectIdList.Remove(x.id);
            }
        });
        if (rawPhoneList.Count == count)
        {
            IsAllSelected = true;
        }
        else if (count > 0)
        {
            IsAllSelected = null;
        }
        PhoneList = rawPhoneList.ToObservableCollection();
        BuildPhoneGroupList(rawPhoneList);
        // Each group works out its own check state from its preselected cards.
        foreach (var group in PhoneGroupList)
        {
            group.CheckedState();
        }
        SelectedCount = count;
        Verify();
    }

    private async void LoadRecord()
    {
        pageIndex = 1;
        var result = await VLogic.GetTransferRecodeByClient(pageIndex, 500);
        var list = result?.As()?.list ?? [];
        RecordList.Clear();
        foreach (var item in list) RecordList.Add(item);
    }

    public async void ScrollChanged(ScrollViewer sv)
    {
        // Loads more only when scrolled to the bottom. An empty page rolls pageIndex back, so the
        // next scroll asks for the same page again.
        if (!V.IsBottomScrollView(sv)) return;
        pageIndex += 1;
        var result = await VLogic.GetTransferRecodeByClient(pageIndex, 500);
        var list = result?.As()?.list ?? [];
        if (list.Count > 0)
        {
            foreach (var item in list) RecordList.Add(item);
        }
        else
        {
            pageIndex -= 1;
        }
    }

    public void PhoneItemAllSelected()
    {
        // Null counts as false, so clicking a partly checked box clears every item.
        var isSelected = IsAllSelected ?? false;
        IsAllSelected = isSelected;
        VStatic.ForEach(PhoneList, x => x.IsSelected = isSelected);
        foreach (var group in PhoneGroupList)
        {
            group.IsChecked = isSelected;
        }
        // When clearing, every listed item was just unselected, so this count is 0.
        SelectedCount = isSelected ? PhoneList.Count : PhoneList.Count(x => x.IsSelected);
        Verify();
    }

    public void PhoneItemSelected(PhoneItemViewModel vm)
    {
        vm.IsSelected = !vm.IsSelected;
        // Only the first group that holds the item has its check state refreshed.
        PhoneGroupList.FirstOrDefault(g => g.UserCards.Contains(vm))?.CheckedState();
        SelectedCount = PhoneList.Count(x => x.IsSelected);
        // For example, 3 of 5 selected gives null, 5 of 5 gives true and 0 gives false.
        IsAllSelected = SelectedCount == PhoneList.Count ? true : (SelectedCount > 0 ? null : false);
        Verify();
    }

    private void BuildPhoneGroupList(List<PhoneItemViewModel> filteredList)
    {
        // Only groups that contain at least one phone from the given list are shown. Phones whose
        // groupId matches no group stay in PhoneList but appear in no group.
        PhoneGroupList.Clear();
        foreach (var group in phoneGroupModels)
        {
            var cards = filteredList.Where(x => x.Phone.groupId == group.id).ToList();
            if (cards.Count == 0) continue;
            var vm = new PhoneGroupViewModel
            {
                GroupId = group.id,
                GroupName = group.groupName,
            };
            vm.UserCards.AddRange(cards);
            vm.Count = cards.Count;
            PhoneGroupList.Add(vm);
        }
    }

    public void GroupStateChanged(PhoneGroupViewModel group)
    {
        // A partly checked group counts as unchecked, so all its cards are cleared.
        var isChecked = group.IsChecked ?? false;
        foreach (var card in group.UserCards)
        {
            card.IsSelected = isChecked;
        }
        // The count covers only PhoneList, so phones hidden by the search are never counted.
        SelectedCount = PhoneList.Count(x => x.IsSelected);
        IsAllSelected = SelectedCount == PhoneList.Count ? true : (SelectedCount > 0 ? null : false);
        Verify();
    }

    public void PreviewTextInput(TextCompositionEventArgs e)
    {
        // Blocks any keystroke whose text fails IsNumber.
        if (e.Text.IsNumber() == false)
        {
            e.Handled = true;
        }
    }

    public void SelectedNoClear()
    {
        IsNoClear = !IsNoClear;
    }

    public void SelectedClear()
    {
        IsClear = !IsClear;
    }

    public void UserSecondaryPassword()
    {
        VDialogPageView.ShowDialog(new ZalveLix.Views.Main.UserSecondaryPasswordView());
    }

    public async void Ok()
    {
        var win = VDialogPageView.Get(View);
        // The user must pick one of the two clear options first. If both are set, IsClear wins and
        // 1 is sent.
        if (IsClear == false && IsNoClear == false)
        {
            VToastBox.Show(win, "是否要清除数据", 60, 170, 2000, VToastState.Warning);
            return;
        }
        var confirm = VDialogPageView.ShowDialog(win, new TransferConfirmView(new TransferConfirmViewModel
        {
            Phone = ToPhone,
            Count = SelectedCount,
        }));
        if (confirm != true) return;
        // The password is RSA-encrypted once and reused for the retry request.
        var password = await V.GetRsaPassword(PasswordBox.Password);
        // The request sends Phone.id values, while the failure data later in this method is
        // matched by resourceId.
        var api = await VLogic.TransferOperate(ToPhone, PhoneList.Where(x => x.IsSelected).Select(x => x.Phone.id).ToList(), password, IsClear ? 1 : 0);
        if (api != null && api.IsSuccess)
        {
            VDialogPageView.ShowDialog(win, new TransferResultView());
            LoadPhones();
            // The multi-window monitor view is refreshed only when it is the main window's current
            // content.
            if ((V.MainWindow.VM.ContentView as MultiWinMonitorView)?.ViewModel != null)
            {
                (V.MainWindow.VM.ContentView as MultiWinMonitorView)!.ViewModel!.ReLoadData();
            }
        }
        else if (api?.status == 10001)
        {
            // Status 10001 means some of the phones failed. The failed ids are parsed from
            // api.data and matched against the selected resourceIds.
            var allItems = PhoneList.Where(x => x.IsSelected).ToList();
            var failedSet = VPartialSupport.ParseFailedIdSet(api.data);
            var failedMatched = VPartialSupport.IntersectFailedResourceIds(allItems.Select(x => x.Phone.resourceId), failedSet);
            var matchedCount = failedMatched.Count;
            // The phones still available are the selected ones whose resourceId is not in the
            // failed set.
            var available = allItems.Where(x => !failedSet.Contains(x.Phone.resourceId)).ToList();
            // If every selected phone failed, the user only sees a dialog and nothing is retried.
            if (available.Count == 0)
            {
                VPartialSupport.ShowNoAvailableDeviceDialog(matchedCount, api.status, failedMatched, win);
                return;
            }
            // The user confirms whether to go on with only the available phones.
            var proceed = VPartialSupport.ShowPartialFailedConfirmDialog(matchedCount, available.Count, api.status, failedMatched, "批量操作确认", win);
            if (proceed != true) return;
            // The retry sends just the available phones, using the same number, password and clear
            // flag as before.
            var retryApi = await VLogic.TransferOperate(ToPhone, available.Select(x => x.Phone.id).ToList(), password, IsClear ? 1 : 0);
            if (retryApi != null && retryApi.IsSuccess)
            {
                VDialogPageView.ShowDialog(win, new TransferResultView());
                LoadPhones();
                if ((V.MainWindow.VM.ContentView as MultiWinMonitorView)?.ViewModel != null)
                {
                    (V.MainWindow.VM.ContentView as MultiWinMonitorView)!.ViewModel!.ReLoadData();
                }
            }
            else
            {
                // If the retry fails, the server message is shown, or a default text when there is
                // none.
                VToastBox.Show(win, retryApi?.msg ?? "操作失败", 60, 170, 2000, VToastState.Error);
            }
        }
        else
        {
            VToastBox.Show(win, api?.msg ?? "操作失败", 60, 170, 2000, VToastState.Error);
        }
    }

    partial void OnToPhoneChanged(string value)
    {
        Verify();
    }

    partial void OnSearchTextChanged(string value)
    {
        // A new search re-filters with the current order and then clears the whole selection, so
        // hidden phones cannot stay selected.
        PhoneList = GetPhoneList(value, itemOrder);
        BuildPhoneGroupList(PhoneList.ToList());
        VStatic.ForEach(PhoneList, x => x.IsSelected = false);
        foreach (var group in PhoneGroupList)
        {
            group.IsChecked = false;
        }
        SelectedCount = 0;
        IsAllSelected = false;
        Verify();
    }

    partial void OnIsRecordChanged(bool value)
    {
        // Runs on every change to IsRecord, whether it turns on or off.
        LoadRecord();
    }

    partial void OnIsNoRecordChanged(bool value)
    {
        LoadPhones();
    }
}
