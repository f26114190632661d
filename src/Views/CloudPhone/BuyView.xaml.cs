/*
 * Code-behind for the purchase page. Each tab radio button's Checked event calls the matching view
 * model method, and Loaded is forwarded.
 */
using System.Windows;
using System.Windows.Controls;
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// 购买页：购买、批量购买、续费、订单记录
/// </summary>
public partial class BuyView : UserControl
{
    private readonly BuyViewModel vm;

    public BuyView(BuyViewModel vm)
    {
        this.vm = vm;
        vm.View = this;
        DataContext = vm;
        InitializeComponent();
        // Runs on every Loaded event, not just the first, since the handler is never removed.
        Loaded += (_, _) => vm.Loaded();
    }

    private void Buy_Checked(object sender, RoutedEventArgs e) => vm.ToBuy();

    private void BuyBatch_Checked(object sender, RoutedEventArgs e) => vm.ToBuyBatch();

    private void Renewal_Checked(object sender, RoutedEventArgs e) => vm.ToRenewal();

    private void Order_Checked(object sender, RoutedEventArgs e) => vm.ToOrder();
}
