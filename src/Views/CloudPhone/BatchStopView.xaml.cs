/*
 * Code-behind that links BatchStopViewModel to this control and forwards load, unload, close and
 * OK events to it.
 */
using System.Windows;
using System.Windows.Controls;
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// 批量停止应用
/// </summary>
public partial class BatchStopView : UserControl
{
    private readonly BatchStopViewModel vm;

    public BatchStopView(BatchStopViewModel vm)
    {
        this.vm = vm;
        vm.View = this;
        DataContext = vm;
        InitializeComponent();
        Loaded += (_, _) => vm.Loaded();
        // Loaded and Unloaded are forwarded as a pair each time the control enters or leaves the
        // visual tree.
        Unloaded += (_, _) => vm.UnLoaded();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => vm.Close();

    private void Ok_Click(object sender, RoutedEventArgs e) => vm.Ok();
}
