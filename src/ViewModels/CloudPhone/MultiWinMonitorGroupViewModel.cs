/*
 * A group in the multi-window monitor, holding its phones and keeping Count equal to their number.
 * The handler is attached to the first collection in the constructor and moved whenever UserCards
 * is replaced, so adds and removes in whichever collection is current update Count.
 * UpdateMonitorVisibility derives the three-state check box from how many phones are visible.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalveLix.ViewModels.CloudPhone;

/// <summary>
/// 多开窗分组
/// </summary>
public partial class MultiWinMonitorGroupViewModel : ViewModelBase
{
    /// <summary>
    /// 分组ID
    /// </summary>
    [ObservableProperty]
    private int groupId;

    /// <summary>
    /// 分组名称
    /// </summary>
    [ObservableProperty]
    private string groupName = "";

    /// <summary>
    /// 分组内的云机
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<PhoneItemViewModel> userCards = [];

    /// <summary>
    /// 分组内云机数量
    /// </summary>
    [ObservableProperty]
    private int count;

    /// <summary>
    /// 勾选状态：全部显示 true，部分显示 null，都不显示 false
    /// </summary>
    [ObservableProperty]
    private bool? isChecked = false;

    /// <summary>
    /// 是否展开
    /// </summary>
    [ObservableProperty]
    private bool isExpand;

    /// <summary>
    /// 分组面板高度（收起时只显示标题）
    /// </summary>
    [ObservableProperty]
    private double stackPanelHeight = 36;

    public MultiWinMonitorGroupViewModel()
    {
        // The field's initial collection is not assigned through the property, so
        // OnUserCardsChanged never sees it and it has to be hooked here.
        userCards.CollectionChanged += UserCards_CollectionChanged;
    }

    partial void OnUserCardsChanged(ObservableCollection<PhoneItemViewModel>? oldValue, ObservableCollection<PhoneItemViewModel> newValue)
    {
        if (oldValue != null)
        {
            // Unhooking the old collection stops its later changes from overwriting Count for the
            // new one.
            oldValue.CollectionChanged -= UserCards_CollectionChanged;
        }
        newValue.CollectionChanged += UserCards_CollectionChanged;
        // Replacing the collection raises no CollectionChanged, so Count is set directly.
        Count = newValue.Count;
    }

    private void UserCards_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Count = UserCards.Count;
    }

    /// <summary>
    /// 按分组内云机的显示状态更新勾选状态
    /// </summary>
    public void UpdateMonitorVisibility()
    {
        var visibleCount = UserCards.Count(x => x.IsMonitorVisible);
        // E.g. 3 of 5 visible gives null, 0 gives false, 5 gives true; an empty group gives false
        // because 0 visible is tested first.
        IsChecked = visibleCount == 0 ? false : visibleCount == UserCards.Count ? true : null;
    }
}
