/*
 * Code-behind linking DeviceChangeResultViewModel to this control; its only action is close.
 */
using System.Windows;
using System.Windows.Controls;
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// 更换设备已提交
/// </summary>
public partial class DeviceChangeResultView : UserControl
{
    private readonly DeviceChangeResultViewModel vm;

    public DeviceChangeResultView(DeviceChangeResultViewModel vm)
    {
        // The view model receives this control in View as well as serving as DataContext.
        this.vm = vm;
        vm.View = this;
        DataContext = vm;
        InitializeComponent();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => vm.Close();
}
