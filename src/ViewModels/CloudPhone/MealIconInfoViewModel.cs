/*
 * A plan type option that wraps a fixed meal icon model, with a selected flag and a display name
 * that starts as the model's name but can change on its own.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZalveLix.Models;

namespace ZalveLix.ViewModels.CloudPhone;

/// <summary>
/// 套餐类型选项
/// </summary>
public partial class MealIconInfoViewModel : ViewModelBase
{
    /// <summary>
    /// 套餐类型
    /// </summary>
    public MealIconModel Info { get; }

    /// <summary>
    /// 显示名称
    /// </summary>
    [ObservableProperty]
    private string phoneTypeName;

    [ObservableProperty]
    private bool isSelected;

    public MealIconInfoViewModel(MealIconModel info)
    {
        Info = info;
        // Set through the field, so no change notification fires during construction.
        phoneTypeName = info.phoneTypeName;
    }
}
