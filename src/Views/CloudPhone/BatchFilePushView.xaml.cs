/*
 * Code-behind for the batch push file picker. It links the view model both ways and forwards load,
 * item, push and close events.
 */
using System.Windows;
using System.Windows.Controls;
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// 批量推送/安装：选择文件
/// </summary>
public partial class BatchFilePushView : UserControl
{
    private readonly BatchFilePushViewModel vm;

    public BatchFilePushView(BatchFilePushViewModel vm)
    {
        this.vm = vm;
        vm.View = this;
        // DataContext is set before InitializeComponent, so bindings resolve against the view
        // model from the start.
        DataContext = vm;
        InitializeComponent();
        Loaded += (_, _) => vm.Loaded();
    }

    private void Item_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from elements not bound to a BatchFilePushItemViewModel are ignored.
        if (((FrameworkElement)sender).DataContext is BatchFilePushItemViewModel item)
        {
            vm.ItemSelected(item);
        }
    }

    private void Push_Click(object sender, RoutedEventArgs e) => vm.Push();

    private void Close_Click(object sender, RoutedEventArgs e) => vm.Close();
}
