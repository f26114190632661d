/*
 * Takes a count from the box, closes the host dialog, then passes the count to MultiSelect.
 */
using System.Windows;
using ZalveLix.ViewModels.CloudPhone;
using ZalveLix.WindowViews;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// 选择前N台设备
/// </summary>
public partial class MultiSelectCountView
{
    private void View_Loaded(object sender, RoutedEventArgs e) => CountBox.Focus();

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The trimmed text must parse to a positive int: " 5 " gives 5. "0", "-2", "abc" or a
        // value beyond int.MaxValue show a warning and keep the dialog open.
        if (!int.TryParse(CountBox.Text.Trim(), out var count) || count <= 0)
        {
            VToastBox.Show(VDialogPageView.Get(this), "请输入大于0的数量", 60, 170, 2000, VToastState.Warning);
            return;
        }

        VDialogPageView.Get(this)?.Close();
        MultiWinMonitorViewModel.Self?.MultiSelect(count);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => VDialogPageView.Get(this)?.Close();
}
