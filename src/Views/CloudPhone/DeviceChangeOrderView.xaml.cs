/*
 * Code-behind linking DeviceChangeOrderViewModel to this control and forwarding close and pay
 * clicks.
 */
using System.Windows;
using System.Windows.Controls;
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// 更换设备需补差价
/// </summary>
public partial class DeviceChangeOrderView : UserControl
{
    private readonly DeviceChangeOrderViewModel vm;

    /// <summary>
    /// DataContext is set before InitializeComponent so XAML bindings see the view model at once.
    /// </summary>
    public DeviceChangeOrderView(DeviceChangeOrderViewModel vm)
    {
        this.vm = vm;
        vm.View = this;
        DataContext = vm;
        InitializeComponent();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => vm.Close();

    private void Pay_Click(object sender, RoutedEventArgs e) => vm.Pay();
}
