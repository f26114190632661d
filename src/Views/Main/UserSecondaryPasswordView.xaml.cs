/*
 * Explanation page with no view model. Close shuts the hosting VDialogPageView, or does nothing
 * when hosted elsewhere.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalveLix.Views.Main;

/// <summary>
/// 二级密码说明（账号服务本程序不重建）
/// </summary>
public partial class UserSecondaryPasswordView : UserControl
{
    public UserSecondaryPasswordView()
    {
        InitializeComponent();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => VDialogPageView.Get(this)?.Close();
}
