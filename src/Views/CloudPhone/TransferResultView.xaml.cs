/*
 * Success notice with no view model. Close shuts the hosting dialog, or does nothing when the view
 * is not hosted in one.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// 转移成功
/// </summary>
public partial class TransferResultView : UserControl
{
    public TransferResultView()
    {
        InitializeComponent();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => VDialogPageView.Get(this)?.Close();
}
