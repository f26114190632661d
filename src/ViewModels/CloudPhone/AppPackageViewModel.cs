/*
 * Wraps an app package model as a selectable list item. The model is fixed at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZalveLix.Models;

namespace ZalveLix.ViewModels.CloudPhone;

/// <summary>
/// 应用列表项
/// </summary>
public partial class AppPackageViewModel : ViewModelBase
{
    /// <summary>
    /// 应用信息
    /// </summary>
    public AppPackageModel AppPackage { get; }

    [ObservableProperty]
    private bool isChecked;

    public AppPackageViewModel(AppPackageModel appPackage)
    {
        AppPackage = appPackage;
    }
}
