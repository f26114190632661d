/*
 * Code-behind for giving several devices one name. It links the view model, focuses the name box
 * on load, and forwards close and OK.
 */
using System.Windows;
using System.Windows.Controls;
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// 批量修改名称（统一名称）
/// </summary>
public partial class UpdateDiskNameBatchView : UserControl
{
    private readonly UpdateDiskNameBatchViewModel vm;

    public UpdateDiskNameBatchView(UpdateDiskNameBatchViewModel vm)
    {
        this.vm = vm;
        vm.View = this;
        DataContext = vm;
        InitializeComponent();
        // Unlike the single rename view, the existing text is not selected.
        Loaded += (_, _) => NameBox.Focus();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => vm.Close();

    private void Ok_Click(object sender, RoutedEventArgs e) => vm.Ok();
}
