using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalveLix.ViewModels;

/// <summary>
/// 视图模型基类
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
    /// <summary>
    /// 绑定的视图（由视图设置）
    /// </summary>
    public FrameworkElement? View { get; set; }
}
