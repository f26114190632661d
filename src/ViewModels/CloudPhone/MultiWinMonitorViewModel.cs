/*
 * Keeps the state behind a multi-window monitor of cloud phones: counts, popup flags, sort and
 * filter flags, item sizes, the selected monitors and the phone and group lists, mostly as
 * observable properties for binding. GetRawPhoneData pulls the full phone list from VLogic and
 * updates PhoneCount. OrderPhone stamps six integer ranks onto each phone model (name, valid time
 * and creation time, each ascending and descending). OrderPhoneSelectedList later sorts the
 * current selection by the rank that matches phoneItemOrder, without comparing names or times
 * again. The constructor publishes the instance through Self, reads layout settings, builds a
 * placeholder "new added" item and saves group order after drag-and-drop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;
using ZalveLix.Business;
using ZalveLix.Foundation;
using ZalveLix.Foundation.Controls;
using ZalveLix.Foundation.Enums;
using ZalveLix.Models;
using Path = System.IO.Path;
namespace ZalveLix.ViewModels.CloudPhone;

public partial class MultiWinMonitorViewModel : ViewModelBase
{
  private FileStream sessionFileStream;
  private ImmutableDictionary<long, PhoneItemViewModel> phoneItemMap;
  public MachineMonitorItemViewModel MainMonitorSyncVM;
  public VMediaChannelViewModel MainMediaSyncVM;
  [ObservableProperty]
  private int phoneCount;
  [ObservableProperty]
  private int expiringCount;
  [ObservableProperty]
  private int maintainCount;
  [ObservableProperty]
  private int faultCount;
  [ObservableProperty]
  private string itemViewSizeMode;
  [ObservableProperty]
  private bool batchModeChecked;
  [ObservableProperty]
  private bool allItemSelectedChange;
  [ObservableProperty]
  private bool viewSizePopup;
  [ObservableProperty]
  private bool fileTransferPopup;
  [ObservableProperty]
  private bool batchOpPopup;
  [ObservableProperty]
  private bool batchDeviceMgrPopup;
  [ObservableProperty]
  private bool viewModePopup;
  [ObservableProperty]
  private int viewModePopupAngle = 0;
  [ObservableProperty]
  private bool isPhoneGroup;
  [ObservableProperty]
  private bool isSearchArea;
  private VScreenDirection screenDirection;
  private (double, double, int, double, double, double, string) lastSizeConfig;
  private (bool, bool) lastSelectionConfig;
  [ObservableProperty]
  private bool isTimeAsc;
  [ObservableProperty]
  private bool isTimeDesc;
  [ObservableProperty]
  private bool isNameAsc;
  [ObservableProperty]
  private bool isNameDesc;
  [ObservableProperty]
  private bool isCreateTimeAsc;
  [ObservableProperty]
  private bool isCreateTimeDesc;
  [ObservableProperty]
  private bool isExpiring;
  [ObservableProperty]
  private bool isMaintain;
  [ObservableProperty]
  private bool isFault;
  [ObservableProperty]
  private bool isDataLoading = false;
  [ObservableProperty]
  private bool isMultipleSearch;
  [ObservableProperty]
  private bool isNoTips;
  [ObservableProperty]
  private bool isNoTipsPopup;
  [ObservableProperty]
  private bool isMultiPopup;
  [ObservableProperty]
  private bool isOrderPopup;
  [ObservableProperty]
  private bool isMoveGroupPopup;
  [ObservableProperty]
  private bool isSingleDevicePopup;
  [ObservableProperty]
  private FrameworkElement orderTargetPopup;
  [ObservableProperty]
  private FrameworkElement singleDeviceTargetPopup;
  [ObservableProperty]
  private FrameworkElement moveGroupTargetPopup;
  [ObservableProperty]
  private double groupPanelAngle;
  [ObservableProperty]
  private PhoneItemViewModel popupViewModel;
  [ObservableProperty]
  private int selectedItemCount = 0;
  [ObservableProperty]
  private double virItemWidth;
  [ObservableProperty]
  private double virItemHeight;
  private CancellationTokenSource searchDebounceCancellation;

  /// <summary>
  /// Debounces search input: each call cancels and disposes the previous token source, waits 250
  /// ms, then runs Search. If "a" and then "ab" arrive within 250 ms, the first delay is cancelled
  /// and only Search("ab") runs.
  /// </summary>
  private async void DebounceSearch(string value)
  {
    // Cancelling makes the earlier call's pending Task.Delay throw OperationCanceledException,
    // which that call swallows in the catch below.
    searchDebounceCancellation?.Cancel();
    searchDebounceCancellation?.Dispose();
    searchDebounceCancellation = new CancellationTokenSource();
    CancellationToken token = searchDebounceCancellation.Token;
    try
    {
      await Task.Delay(250, token);
      // Second check so that a cancellation landing just as the delay completes still skips the
      // stale search.
      if (!token.IsCancellationRequested)
        Search(value);
    }
    catch (OperationCanceledException ex)
    {
    }
  }

  /// <summary>
  /// True when the concurrent selection map holds at least one monitor.
  /// </summary>
  public bool ItemListSelected => this.PhoneSelectedList.Count > 0;

  private string currentMode;
  private bool isRefresh;
  private bool isShift;
  private PhoneItemOrder phoneItemOrder;
  private Rectangle selectionBox;
  private Point selectionBoxStartPoint;
  public List<PhoneItemViewModel> RawVMList { get; private set; } = new List<PhoneItemViewModel>();

  private List<CloudPhoneModel> MovePhoneList { get; set; } = new List<CloudPhoneModel>();

  private Dictionary<int, MultiWinMonitorGroupViewModel> groupItemMap = new Dictionary<int, MultiWinMonitorGroupViewModel>();
  [ObservableProperty]
  private ConcurrentDictionary<long, MachineMonitorItemViewModel> phoneSelectedList = new ConcurrentDictionary<long, MachineMonitorItemViewModel>();
  [ObservableProperty]
  private bool? allItemSelected = false;
  [ObservableProperty]
  private bool syncOperateAllEnabled = true;
  [ObservableProperty]
  private bool isPhoneAll = true;
  [ObservableProperty]
  private string btnSyncOpText = "同步操作";
  [ObservableProperty]
  private string searchText = "";
  [ObservableProperty]
  private GridLength groupPanelWidth = new GridLength(280.0);
  [ObservableProperty]
  private double groupVerticalOffset = 34.0;
  [ObservableProperty]
  private double groupHorizontalOffset = 155.0;
  /// <summary>
  /// The list properties start as empty arrays, so bindings see an empty list rather than null
  /// before any data is loaded.
  /// </summary>
  [ObservableProperty]
  private IReadOnlyList<PhoneItemViewModel> phoneList = Array.Empty<PhoneItemViewModel>();
  [ObservableProperty]
  private ObservableCollection<MultiWinMonitorGroupViewModel> phoneGroupList = new ObservableCollection<MultiWinMonitorGroupViewModel>();
  [ObservableProperty]
  private IReadOnlyList<PhoneItemViewModel> phoneItemList = Array.Empty<PhoneItemViewModel>();
  [ObservableProperty]
  private IReadOnlyList<PhoneItemViewModel> searchPhoneList = Array.Empty<PhoneItemViewModel>();

  /// <summary>
  /// Placeholder item shown as the "new added" tile; its model carries id -9999 and it is created
  /// once in the constructor.
  /// </summary>
  private readonly PhoneItemViewModel NewAddedPhoneVM;
  private MachineMonitorItemViewModel NewAddedItemVM => this.NewAddedPhoneVM.Monitor;
  /// <summary>
  /// 600000 ms is ten minutes.
  /// </summary>
  private const int RecoveryWaitFallbackMs = 600000;
  private MultiControlModel multiControlModel;

  /// <summary>
  /// Set by the constructor, so it refers to the most recently constructed instance.
  /// </summary>
  public static MultiWinMonitorViewModel Self { get; private set; }

  public MultiWinMonitorViewModel()
  {
    MultiWinMonitorViewModel.Self = this;
    string itemViewSizeMode = V.UserSettings.ItemViewSizeMode;
    // Only the six listed percentages are accepted; any other stored value, including null, falls
    // back to "60%". The backing field is assigned directly, so no property-changed notification
    // is raised during construction.
    this.itemViewSizeMode = itemViewSizeMode == "200%" || itemViewSizeMode == "100%" || itemViewSizeMode == "80%" || itemViewSizeMode == "60%" || itemViewSizeMode == "40%" || itemViewSizeMode == "20%" ? itemViewSizeMode : "60%";
    // Any stored direction other than Vertical is treated as Cross.
    this.screenDirection = V.UserSettings.MultiWinScreenDirection == (int)VScreenDirection.Vertical ? VScreenDirection.Vertical : VScreenDirection.Cross;
    PhoneItemViewModel phoneItemViewModel = new PhoneItemViewModel(new CloudPhoneModel() { id = -9999L });
    // The callback is attached before the monitor is read on the next lines.
    phoneItemViewModel.MonitorCreated = this.InitializeMonitorState;
    this.NewAddedPhoneVM = phoneItemViewModel;
    // Marks the placeholder monitor as the "new added" variant and keeps it visible.
    this.NewAddedItemVM.IsNewAdded = Visibility.Visible;
    this.NewAddedItemVM.IsNotNewAdded = Visibility.Collapsed;
    this.NewAddedItemVM.ItemVisibility = Visibility.Visible;
    // After a drop reorders groups, saves each group id with its current index to group_order.json
    // in the user data folder. Write errors are logged and not rethrown.
    this.PhoneListItemDropHandler.OnDropChanged = async () =>
    {
      try
      {
        // Example: groups in order [id 5, id 2] become [(5, 0), (2, 1)].
        List<GroupOrderData> list = this.PhoneGroupList.Select<MultiWinMonitorGroupViewModel, GroupOrderData>((group, index) => new GroupOrderData(group.GroupId, index)).ToList<GroupOrderData>();
        await File.WriteAllTextAsync(Path.Combine(V.UserDataDir, "group_order.json"), list.Json());
      }
      catch (Exception ex)
      {
        Log.Error(ex, "OnDropChanged");
      }
    };
  }

  /// <summary>
  /// Returns the full cloud phone list and sets PhoneCount to its length. A null API result or a
  /// missing diskInfo gives an empty list and a count of 0. If the call throws, the error is
  /// logged, an empty list is returned and PhoneCount keeps its previous value.
  /// </summary>
  private async ValueTask<List<CloudPhoneModel>> GetRawPhoneData()
  {
    try
    {
      ApiResult<DataEx<CloudPhoneModel>> apiResult = await VLogic.GetCloudPhoneListAll();
      List<CloudPhoneModel> diskInfo = apiResult == null ? new List<CloudPhoneModel>() : apiResult.As()?.diskInfo ?? new List<CloudPhoneModel>();
      this.PhoneCount = diskInfo.Count<CloudPhoneModel>();
      return diskInfo;
    }
    catch (Exception ex)
    {
      Log.Error(ex, "GetRawPhoneData");
      return new List<CloudPhoneModel>();
    }
  }

  /// <summary>
  /// Chooses a ranking strategy by list size. All three set the same six rank properties on every
  /// phone; null or empty input leaves everything untouched.
  /// </summary>
  private void OrderPhone(List<CloudPhoneModel> list)
  {
    if (list == null || list.Count == 0)
      return;
    int count = list.Count;
    // Example: 49 items take the simple path, 50 to 499 the single-pass path, and 500 or more the
    // parallel path.
    if (count < 50)
    {
      MultiWinMonitorViewModel.ProcessSortingsSimple(list);
    }
    else
    {
      if (count >= 500)
      {
        MultiWinMonitorViewModel.ProcessSortingsParallel(list);
        return;
      }
      MultiWinMonitorViewModel.ProcessSortingsOptimized(list);
    }
  }

  /// <summary>
  /// Runs six separate sorts, ascending and descending for each key, and writes each phone's
  /// position as its rank. Names use VNaturalSortComparer, valid time compares as int, and ctime
  /// compares as a plain string.
  /// </summary>
  private static void ProcessSortingsSimple(List<CloudPhoneModel> items)
  {
    CloudPhoneModel[] byNameAsc = items.OrderBy<CloudPhoneModel, string>(x => x.diskName, VNaturalSortComparer.Instance).ToArray<CloudPhoneModel>();
    CloudPhoneModel[] byNameDesc = items.OrderByDescending<CloudPhoneModel, string>(x => x.diskName, VNaturalSortComparer.Instance).ToArray<CloudPhoneModel>();
    MultiWinMonitorViewModel.SetSimpleOrder(byNameAsc, (p, o) => p.DiskNameOrderAsc = o);
    MultiWinMonitorViewModel.SetSimpleOrder(byNameDesc, (p, o) => p.DiskNameOrderDesc = o);
    CloudPhoneModel[] byValidTimeAsc = items.OrderBy<CloudPhoneModel, int>(x => x.validTime).ToArray<CloudPhoneModel>();
    CloudPhoneModel[] byValidTimeDesc = items.OrderByDescending<CloudPhoneModel, int>(x => x.validTime).ToArray<CloudPhoneModel>();
    MultiWinMonitorViewModel.SetSimpleOrder(byValidTimeAsc, (p, o) => p.ValidTimeOrderAsc = o);
    MultiWinMonitorViewModel.SetSimpleOrder(byValidTimeDesc, (p, o) => p.ValidTimeOrderDesc = o);
    CloudPhoneModel[] byCreateTimeAsc = items.OrderBy<CloudPhoneModel, string>(x => x.ctime).ToArray<CloudPhoneModel>();
    CloudPhoneModel[] byCreateTimeDesc = items.OrderByDescending<CloudPhoneModel, string>(x => x.ctime).ToArray<CloudPhoneModel>();
    MultiWinMonitorViewModel.SetSimpleOrder(byCreateTimeAsc, (p, o) => p.CreateTimeOrderAsc = o);
    MultiWinMonitorViewModel.SetSimpleOrder(byCreateTimeDesc, (p, o) => p.CreateTimeOrderDesc = o);
  }

  /// <summary>
  /// Sorts once per key in ascending order; SetDualOrder derives the descending rank by mirroring
  /// the ascending position, so three sorts are needed instead of six.
  /// </summary>
  private static void ProcessSortingsOptimized(List<CloudPhoneModel> items)
  {
    MultiWinMonitorViewModel.SetDualOrder(items.OrderBy<CloudPhoneModel, string>(x => x.diskName, VNaturalSortComparer.Instance).ToArray<CloudPhoneModel>(), (phone, asc, desc) =>
    {
      phone.DiskNameOrderAsc = asc;
      phone.DiskNameOrderDesc = desc;
    });
    MultiWinMonitorViewModel.SetDualOrder(items.OrderBy<CloudPhoneModel, int>(x => x.validTime).ToArray<CloudPhoneModel>(), (phone, asc, desc) =>
    {
      phone.ValidTimeOrderAsc = asc;
      phone.ValidTimeOrderDesc = desc;
    });
    MultiWinMonitorViewModel.SetDualOrder(items.OrderBy<CloudPhoneModel, string>(x => x.ctime).ToArray<CloudPhoneModel>(), (phone, asc, desc) =>
    {
      phone.CreateTimeOrderAsc = asc;
      phone.CreateTimeOrderDesc = desc;
    });
  }

  /// <summary>
  /// Runs the three key rankings at the same time. Each task sorts its own array and writes only
  /// its own pair of rank properties, so no two tasks assign the same property.
  /// </summary>
  private static void ProcessSortingsParallel(List<CloudPhoneModel> items)
  {
    Parallel.Invoke(() => MultiWinMonitorViewModel.SetDualOrder(items.OrderBy<CloudPhoneModel, string>(x => x.diskName, VNaturalSortComparer.Instance).ToArray<CloudPhoneModel>(), (phone, asc, desc) =>
    {
      phone.DiskNameOrderAsc = asc;
      phone.DiskNameOrderDesc = desc;
    }), () => MultiWinMonitorViewModel.SetDualOrder(items.OrderBy<CloudPhoneModel, int>(x => x.validTime).ToArray<CloudPhoneModel>(), (phone, asc, desc) =>
    {
      phone.ValidTimeOrderAsc = asc;
      phone.ValidTimeOrderDesc = desc;
    }), () => MultiWinMonitorViewModel.SetDualOrder(items.OrderBy<CloudPhoneModel, string>(x => x.ctime).ToArray<CloudPhoneModel>(), (phone, asc, desc) =>
    {
      phone.CreateTimeOrderAsc = asc;
      phone.CreateTimeOrderDesc = desc;
    }));
  }

  /// <summary>
  /// Writes each item's zero-based index in the sorted array as its rank.
  /// </summary>
  private static void SetSimpleOrder(
    CloudPhoneModel[] sortedItems,
    Action<CloudPhoneModel, int> setOrder)
  {
    for (int index = 0; index < sortedItems.Length; ++index)
      setOrder(sortedItems[index], index);
  }

  /// <summary>
  /// Gives each item its ascending index and its mirrored descending index. With four items, index
  /// 0 gets asc 0 and desc 3, and index 3 gets asc 3 and desc 0.
  /// </summary>
  private static void SetDualOrder(
    CloudPhoneModel[] sortedItems,
    Action<CloudPhoneModel, int, int> setOrders)
  {
    int count = sortedItems.Length;
    for (int index = 0; index < count; ++index)
    {
      setOrders(sortedItems[index], index, count - 1 - index);
    }
  }

  /// <summary>
  /// Returns a new list of the selected monitors, ordered by the precomputed rank that matches
  /// phoneItemOrder. NameAsc and any order not listed fall to the default branch (name ascending).
  /// The ranks come from OrderPhone, so it must have run on these phone models for the order to be
  /// meaningful.
  /// </summary>
  public List<MachineMonitorItemViewModel> OrderPhoneSelectedList()
  {
    List<MachineMonitorItemViewModel> source;
    switch (this.phoneItemOrder)
    {
      case PhoneItemOrder.NameDesc:
        source = this.PhoneSelectedList.Values.OrderBy<MachineMonitorItemViewModel, int>(x => x.PhoneVM.Phone.DiskNameOrderDesc).ToList<MachineMonitorItemViewModel>();
        break;
      case PhoneItemOrder.TimeAsc:
        source = this.PhoneSelectedList.Values.OrderBy<MachineMonitorItemViewModel, int>(x => x.PhoneVM.Phone.ValidTimeOrderAsc).ToList<MachineMonitorItemViewModel>();
        break;
      case PhoneItemOrder.TimeDesc:
        source = this.PhoneSelectedList.Values.OrderBy<MachineMonitorItemViewModel, int>(x => x.PhoneVM.Phone.ValidTimeOrderDesc).ToList<MachineMonitorItemViewModel>();
        break;
      case PhoneItemOrder.CreateTimeAsc:
        source = this.PhoneSelectedList.Values.OrderBy<MachineMonitorItemViewModel, int>(x => x.PhoneVM.Phone.CreateTimeOrderAsc).ToList<MachineMonitorItemViewModel>();
        break;
      case PhoneItemOrder.CreateTimeDesc:
        source = this.PhoneSelectedList.Values.OrderBy<MachineMonitorItemViewModel, int>(x => x.PhoneVM.Phone.CreateTimeOrderDesc).ToList<MachineMonitorItemViewModel>();
        break;
      default:
        source = this.PhoneSelectedList.Values.OrderBy<MachineMonitorItemViewModel, int>(x => x.PhoneVM.Phone.DiskNameOrderAsc).ToList<MachineMonitorItemViewModel>();
        break;
    }
    return source;
  }

  /// <summary>
  /// Includes the current process id in the file name, so two running instances write to different
  /// session files in the user data folder.
  /// </summary>
  private static string MultiControlSessionFile => Path.Combine(V.UserDataDir, $"multi_control_session_{Environment.ProcessId}.txt");
  public bool SyncOperateSelected { get; private set; }
  public DropHandler PhoneListItemDropHandler { get; } = new DropHandler();

  private HashSet<int> groupIds = new HashSet<int>();
  private ConcurrentDictionary<string, ConnectionState> newConnectionStates = new ConcurrentDictionary<string, ConnectionState>();
}
