/*
 * Code-behind for renaming one device. It links the view model, forwards cancel and OK, and
 * readies the name box on load.
 */
using System.Windows;
using System.Windows.Controls;
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// 单台云机改名
/// </summary>
public partial class UpdateDiskNameView : UserControl
{
    private readonly UpdateDiskNameViewModel vm;

    public UpdateDiskNameView(UpdateDiskNameViewModel vm)
    {
        this.vm = vm;
        vm.View = this;
        DataContext = vm;
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Focus plus SelectAll lets typing replace the current name.
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => vm.Close();

    private void Ok_Click(object sender, RoutedEventArgs e) => vm.Ok();
}
