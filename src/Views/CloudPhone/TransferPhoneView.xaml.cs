/*
 * Code-behind for transferring devices to another account. It links the view model, hands it the
 * password box, and forwards sorting, selection, input, clear-option, OK and record scrolling
 * events. The group, phone and header handlers hard-cast their sender's DataContext, so a
 * different type throws.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// 设备转移到其他账号，及转移记录
/// </summary>
public partial class TransferPhoneView : UserControl
{
    private readonly TransferPhoneViewModel vm;

    public TransferPhoneView(TransferPhoneViewModel vm)
    {
        this.vm = vm;
        vm.View = this;
        DataContext = vm;
        InitializeComponent();
        // Set after InitializeComponent because the named PasswordBox exists only then. WPF does
        // not allow binding its Password, so the view model is given the control itself.
        vm.PasswordBox = PasswordBox;
        Loaded += (_, _) => vm.Loaded();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => vm.Close();

    private void OpenOrder_Click(object sender, RoutedEventArgs e) => vm.OpenListOrderPopup();

    /// <summary>
    /// Tag must be a numeric string: "2" passes 2, and anything else makes int.Parse throw.
    /// </summary>
    private void Order_Click(object sender, RoutedEventArgs e) => vm.PhoneListOrder(int.Parse((string)((Button)sender).Tag));

    private void AllSelected_Click(object sender, RoutedEventArgs e) => vm.PhoneItemAllSelected();

    private void Group_Click(object sender, RoutedEventArgs e) => vm.GroupStateChanged((PhoneGroupViewModel)((FrameworkElement)sender).DataContext);

    /// <summary>
    /// Calls the group's own view model, not the page view model.
    /// </summary>
    private void GroupHeader_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => ((PhoneGroupViewModel)((FrameworkElement)sender).DataContext).HeightChanged();

    private void Phone_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => vm.PhoneItemSelected((PhoneItemViewModel)((FrameworkElement)sender).DataContext);

    private void ToPhone_PreviewTextInput(object sender, TextCompositionEventArgs e) => vm.PreviewTextInput(e);

    private void SecondaryPassword_Click(object sender, RoutedEventArgs e) => vm.UserSecondaryPassword();

    private void Clear_Changed(object sender, RoutedEventArgs e) => vm.SelectedClear();

    private void NoClear_Changed(object sender, RoutedEventArgs e) => vm.SelectedNoClear();

    private void Ok_Click(object sender, RoutedEventArgs e) => vm.Ok();

    /// <summary>
    /// The sender is cast to ScrollViewer, so this handler must stay attached to one.
    /// </summary>
    private void Record_ScrollChanged(object sender, ScrollChangedEventArgs e) => vm.ScrollChanged((ScrollViewer)sender);
}
