using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalveLix.ViewModels;

/// <summary>
/// 可选中的选项
/// </summary>
public partial class VItemViewModel<T> : ViewModelBase
{
    /// <summary>
    /// 选项值
    /// </summary>
    [ObservableProperty]
    private T? value;

    [ObservableProperty]
    private bool isSelected;
}
