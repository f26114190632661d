/*
 * Splits the box into search terms, passes them to the monitor page, then closes the host dialog.
 */
using System.Windows;
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// 批量搜索：每行一个搜索词，交给云机列表搜索
/// </summary>
public partial class MultipleSearchView
{
    private void View_Loaded(object sender, RoutedEventArgs e) => SearchBox.Focus();

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        // Splitting on CR and LF with trim and remove-empty turns "a" CRLF " b " CRLF CRLF into
        // ["a", "b"]; whitespace-only lines vanish.
        var terms = SearchBox.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        MultiWinMonitorViewModel.Self?.MultipleSearch(terms);
        VDialogPageView.Get(this)?.Close();
    }

    private void Clear_Click(object sender, RoutedEventArgs e) => SearchBox.Clear();

    private void Close_Click(object sender, RoutedEventArgs e) => VDialogPageView.Get(this)?.Close();
}
