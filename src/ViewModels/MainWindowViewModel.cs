using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalveLix.ViewModels;

/// <summary>
/// 主窗口
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// 当前内容页
    /// </summary>
    [ObservableProperty]
    private object? contentView;
}
