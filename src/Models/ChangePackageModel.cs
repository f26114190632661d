/*
 * Describes replacement packages grouped by phone type, with comparers that sort the groups and
 * the products inside each group. Products are observable, so changes to IsSelected and IsDisable
 * notify bound views.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalveLix.Models;

/// <summary>
/// 可更换的套餐（按套餐类型分组）
/// </summary>
public partial class ChangePackageModel
{
    public string phoneType { get; set; } = "";

    public string phoneTypeName { get; set; } = "";

    public List<MealUpgradeProductVO>? mealUpgradeProductVOList { get; set; }

    /// <summary>
    /// 可更换的套餐商品
    /// </summary>
    public partial class MealUpgradeProductVO : ObservableObject
    {
        public long id { get; set; }

        public string phoneType { get; set; } = "";

        public string androidVersion { get; set; } = "";

        /// <summary>
        /// 更换方式 0支持数据同步 其他不支持
        /// </summary>
        public int upgradeChangeMode { get; set; }

        /// <summary>
        /// The toolkit generates a public notifying property from each marked field, here
        /// IsSelected and IsDisable.
        /// </summary>
        [ObservableProperty]
        private bool isSelected;

        [ObservableProperty]
        private bool isDisable;
    }
}

/// <summary>
/// 套餐排序：按套餐类型
/// </summary>
public class ChangePackageModelComparer : IComparer<ChangePackageModel>
{
    /// <summary>
    /// Ordinal comparison of phoneType, where a null type sorts before any string.
    /// </summary>
    public int Compare(ChangePackageModel? x, ChangePackageModel? y) =>
        string.CompareOrdinal(x?.phoneType, y?.phoneType);
}

/// <summary>
/// 套餐商品排序：支持数据同步的在前，再按安卓版本
/// </summary>
public class MealUpgradeProductVOComparer : IComparer<ChangePackageModel.MealUpgradeProductVO>
{
    public int Compare(ChangePackageModel.MealUpgradeProductVO? x, ChangePackageModel.MealUpgradeProductVO? y)
    {
        // Nulls sort first. A null x with a non-null y gives 0 - 1 = -1, and two nulls give 0.
        if (x == null || y == null) return (x == null ? 0 : 1) - (y == null ? 0 : 1);
        // A lower upgradeChangeMode sorts first, so mode 0 leads.
        var c = x.upgradeChangeMode.CompareTo(y.upgradeChangeMode);
        if (c != 0) return c;
        // Versions compare as numbers when both parse, so "9" comes before "10". If either fails
        // to parse they compare ordinally, where "10" would come before "9".
        return double.TryParse(x.androidVersion, out var a) && double.TryParse(y.androidVersion, out var b)
            ? a.CompareTo(b)
            : string.CompareOrdinal(x.androidVersion, y.androidVersion);
    }
}

/// <summary>
/// 更换设备订单 / 结果
/// </summary>
public class DeviceChangeOrderModel
{
    /// <summary>
    /// 订单号（需补差价时）
    /// </summary>
    public string? orderNo { get; set; }

    /// <summary>
    /// 应付金额
    /// </summary>
    public decimal amount { get; set; }

    /// <summary>
    /// 本次更换台数
    /// </summary>
    public int currentCount { get; set; }
}
