/*
 * Fills a confirmation dialog from its view model once, at construction; OK and Cancel return true
 * or false through DialogResult.
 */
using System.Windows;
using ZalveLix.ViewModels;

namespace ZalveLix.WindowViews;

/// <summary>
/// 确认弹窗窗口
/// </summary>
public partial class VMessageDialogWindow : Window
{
    public VMessageDialogWindow(VMessageDialogViewModel vm)
    {
        InitializeComponent();
        vm.View = this;
        DataContext = vm;
        Message.Inlines.AddRange(vm.Inlines);
        CancelButton.Visibility = vm.IsCancel ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Setting DialogResult closes the window, and it works only if the window was opened with
    /// ShowDialog.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
