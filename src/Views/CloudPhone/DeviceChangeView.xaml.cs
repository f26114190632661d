/*
 * Code-behind for the device change form. It links the view model, lets the view model push HTML
 * into the Web control, and loads meal icons before the view model's own load step. It forwards
 * every selection to the view model. Item handlers recover their data object from the sender's
 * DataContext, and reason buttons pass their label and a numeric Tag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalveLix.Foundation.Extensions;
using ZalveLix.Models;
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// 更换设备：套餐、安卓版本、是否同步数据、更换原因
/// </summary>
public partial class DeviceChangeView : UserControl
{
    private readonly DeviceChangeViewModel vm;

    public DeviceChangeView(DeviceChangeViewModel vm)
    {
        this.vm = vm;
        vm.View = this;
        DataContext = vm;
        InitializeComponent();
        // The navigation task is discarded, so errors from NavigateToHtml are not observed here.
        vm.LoadHtml = html => _ = Web.NavigateToHtml(html);
        Loaded += async (_, _) =>
        {
            // Awaited first so the meal icons are loaded before vm.Loaded runs.
            await V.LoadMealIcon();
            vm.Loaded();
        };
    }

    /// <summary>
    /// Hard cast: a DataContext of another type throws InvalidCastException rather than being
    /// skipped.
    /// </summary>
    private static T Item<T>(object sender) => (T)((FrameworkElement)sender).DataContext;

    private void Close_Click(object sender, RoutedEventArgs e) => vm.Close();

    private void Meal_Click(object sender, RoutedEventArgs e) => vm.VipSelected(Item<MealIconInfoViewModel>(sender));

    private void Android_Click(object sender, RoutedEventArgs e) => vm.AndroidVersionSelected(Item<AndroidVersionViewModel>(sender));

    private void OpenOption_Click(object sender, RoutedEventArgs e) => vm.OpenOptionPopup();

    private void Order_Click(object sender, RoutedEventArgs e) => vm.OrderPhone();

    private void AllChecked_Click(object sender, RoutedEventArgs e) => vm.AllCheckedClick();

    private void GroupExpand_Click(object sender, RoutedEventArgs e) => vm.GroupExpandChanged(Item<PhoneGroupViewModel>(sender));

    private void Group_Click(object sender, RoutedEventArgs e) => vm.GroupStateChanged(Item<PhoneGroupViewModel>(sender));

    private void Phone_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => vm.PhoneItemSelected(Item<PhoneItemViewModel>(sender));

    /// <summary>
    /// The no-sync handler passes 1 and the sync handler passes 2.
    /// </summary>
    private void NoSync_Click(object sender, RoutedEventArgs e) => vm.RdoSyncData(1);

    private void Sync_Click(object sender, RoutedEventArgs e) => vm.RdoSyncData(2);

    private void Product_Click(object sender, RoutedEventArgs e) => vm.MealItemSelected(Item<ChangePackageModel.MealUpgradeProductVO>(sender));

    private void Reason_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => vm.ReasonForReplacementOpenPopup(e);

    private void Reason_Click(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        // Content and Tag must both be strings. A Tag of "3" becomes 3, and a non-numeric Tag
        // makes int.Parse throw FormatException.
        vm.ReasonForReplacementSelected((string)button.Content, int.Parse((string)button.Tag));
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => vm.OkChange();
}
