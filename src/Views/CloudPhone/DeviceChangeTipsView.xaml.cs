/*
 * Code-behind linking DeviceChangeTipsViewModel to this control and forwarding close and OK.
 * DeviceChangeCancelTipsView inherits it.
 */
using System.Windows;
using System.Windows.Controls;
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// 更换设备失败：重新更换或恢复；取消更换
/// </summary>
public partial class DeviceChangeTipsView : UserControl
{
    private readonly DeviceChangeTipsViewModel vm;

    /// <summary>
    /// Subclasses pass their own view model here, so this constructor does the wiring for both.
    /// </summary>
    public DeviceChangeTipsView(DeviceChangeTipsViewModel vm)
    {
        this.vm = vm;
        vm.View = this;
        DataContext = vm;
        InitializeComponent();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => vm.Close();

    private void Ok_Click(object sender, RoutedEventArgs e) => vm.Ok();
}
