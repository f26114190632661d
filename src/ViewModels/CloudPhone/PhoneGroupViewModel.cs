/*
 * Holds one group of phone items for display. Count is kept equal to the size of UserCards by
 * listening to CollectionChanged, and that listener moves to the new collection whenever UserCards
 * is replaced. HeightChanged switches StackPanelHeight between a fixed 36 (collapsed) and NaN
 * (expanded). CheckedState turns the items' IsSelected flags into a three-state IsChecked, and it
 * runs only when outside code calls it after a selection changes.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalveLix.ViewModels;

namespace ZalveLix.ViewModels.CloudPhone
{
    /// <summary>
    /// 手机分组视图模型
    /// </summary>
    public partial class PhoneGroupViewModel : ViewModelBase
    {
        /// <summary>
        /// GroupId is a plain auto-property and raises no change notification.
        /// </summary>
        public int GroupId { get; set; }
        [ObservableProperty]
        private string groupName;

        /// <summary>
        /// 36 is the collapsed height. HeightChanged tests for exactly this value, so changing it
        /// here means changing it there too.
        /// </summary>
        [ObservableProperty]
        private double stackPanelHeight = 36d;

        [ObservableProperty]
        private bool isExpand;

        [ObservableProperty]
        private int count;
        [ObservableProperty]
        private ObservableCollection<PhoneItemViewModel> userCards = [];

        [ObservableProperty]
        private bool? isChecked = false;

        public PhoneGroupViewModel()
        {
            // The initial collection comes from the field initializer, which does not run
            // OnUserCardsChanged, so it is subscribed here directly.
            UserCards.CollectionChanged += OnUserCardsCollectionChanged;
        }

        private void OnUserCardsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Any change kind (add, remove, reset) recomputes Count from the full collection, so
            // no per-event counting is needed.
            Count = UserCards?.Count ?? 0;
        }

        partial void OnUserCardsChanged(ObservableCollection<PhoneItemViewModel>? oldValue, ObservableCollection<PhoneItemViewModel> newValue)
        {
            // Detaching the old collection stops it from still writing Count after it has been
            // replaced.
            if (oldValue != null)
                oldValue.CollectionChanged -= OnUserCardsCollectionChanged;

            if (newValue != null)
            {
                newValue.CollectionChanged += OnUserCardsCollectionChanged;
                // Items already in the new collection raise no CollectionChanged, so Count is set
                // here at once.
                Count = newValue.Count;
            }
        }

        // 分组的收起与展开
        public void HeightChanged()
        {
            // expanded 状态用 double.NaN（auto-height）
            if (StackPanelHeight == 36d)
                StackPanelHeight = double.NaN;
            else
                StackPanelHeight = 36d;
        }

        /// <summary>
        /// 根据子项选中状态更新全选复选框状态
        /// </summary>
        public void CheckedState()
        {
            // An empty group reports unchecked, because All on an empty collection would otherwise
            // return true.
            if (UserCards == null || UserCards.Count == 0)
            {
                IsChecked = false;
                return;
            }

            // Example: three items with two selected makes All false and Any true, so IsChecked
            // becomes null.
            if (UserCards.All(x => x.IsSelected))
            {
                IsChecked = true; // 全部选中
            }
            else if (UserCards.Any(x => x.IsSelected))
            {
                IsChecked = null; // 部分选中（中间状态）
            }
            else
            {
                IsChecked = false; // 未选中
            }
        }


    }
}
