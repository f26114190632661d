/*
 * Pairs a ChangePackageModel with an observable selection flag, forming one selectable entry for a
 * package list.
 */
using ZalveLix.Models;
using ZalveLix.Views;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalveLix.ViewModels.CloudPhone;

public partial class ChangePackageViewModel : ViewModelBase
{
    [ObservableProperty]
    ChangePackageModel model;

    [ObservableProperty]
    bool isSelected;
}
