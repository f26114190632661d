/*
 * Code-behind for batch app launch and uninstall. It forwards search, checkbox, move, close and
 * command events to the view model, along with Loaded and Unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// 批量启动 / 卸载应用
/// </summary>
public partial class CloudPhoneAppOperateView : UserControl
{
    private readonly CloudPhoneAppOperateViewModel vm;

    public CloudPhoneAppOperateView(CloudPhoneAppOperateViewModel vm)
    {
        this.vm = vm;
        vm.View = this;
        DataContext = vm;
        InitializeComponent();
        Loaded += (_, _) => vm.Loaded();
        Unloaded += (_, _) => vm.UnLoaded();
    }

    private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => vm.Move();

    /// <summary>
    /// Key presses and button clicks both call Search with the raw event args, leaving the view
    /// model to tell them apart.
    /// </summary>
    private void Search_KeyDown(object sender, KeyEventArgs e) => vm.Search(e);

    private void Search_Click(object sender, RoutedEventArgs e) => vm.Search(e);

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // The text is cleared first so the search that follows runs on an empty query.
        vm.ClearText();
        vm.Search(e);
    }

    private void AllCheck_Click(object sender, RoutedEventArgs e) => vm.AllCheckBox();

    private void ItemCheck_Click(object sender, RoutedEventArgs e) => vm.ItemCheckBox();

    private void Close_Click(object sender, RoutedEventArgs e) => vm.Close();

    private void Cmd_Click(object sender, RoutedEventArgs e) => vm.Cmd();
}
