/*
 * Code-behind linking TransferConfirmViewModel to this control and forwarding close and OK clicks.
 */
using System.Windows;
using System.Windows.Controls;
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// 转移确认
/// </summary>
public partial class TransferConfirmView : UserControl
{
    private readonly TransferConfirmViewModel vm;

    public TransferConfirmView(TransferConfirmViewModel vm)
    {
        // The view model gets this control through View, alongside DataContext.
        this.vm = vm;
        vm.View = this;
        DataContext = vm;
        InitializeComponent();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => vm.Close();

    private void Ok_Click(object sender, RoutedEventArgs e) => vm.Ok();
}
