/*
 * Code-behind that wires a ClipboardViewModel to this control and forwards paste, send and close
 * clicks to it.
 */
using System.Windows;
using System.Windows.Controls;
using ZalveLix.ViewModels;

namespace ZalveLix.Views;

/// <summary>
/// 云机窗口的剪贴板
/// </summary>
public partial class ClipboardView : UserControl
{
    public ClipboardViewModel ViewModel { get; }

    /// <summary>
    /// The view model gets a back-reference to this control through View, besides becoming the
    /// DataContext.
    /// </summary>
    public ClipboardView(ClipboardViewModel vm)
    {
        InitializeComponent();
        ViewModel = vm;
        vm.View = this;
        DataContext = vm;
    }

    private void Paste_Click(object sender, RoutedEventArgs e) => ViewModel.Paste(false);

    private void Send_Click(object sender, RoutedEventArgs e) => ViewModel.Send();

    private void Close_Click(object sender, RoutedEventArgs e) => ViewModel.Close();
}
