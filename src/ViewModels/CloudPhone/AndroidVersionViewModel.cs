/*
 * An Android version option with a checked flag. Its Visibility is set by callers to hide versions
 * the current plan type lacks.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalveLix.ViewModels.CloudPhone;

/// <summary>
/// 安卓版本选项
/// </summary>
public partial class AndroidVersionViewModel : ViewModelBase
{
    /// <summary>
    /// 安卓版本
    /// </summary>
    public string Version { get; }

    [ObservableProperty]
    private bool isChecked;

    /// <summary>
    /// 当前套餐类型是否有该版本
    /// </summary>
    [ObservableProperty]
    private Visibility visible = Visibility.Visible;

    public AndroidVersionViewModel(string version)
    {
        Version = version;
    }
}
