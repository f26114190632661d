/*
 * Code-behind for the renewal page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// 续费（计费页面，本程序不重建）
/// </summary>
public partial class RenewalView : UserControl
{
    public RenewalView()
    {
        InitializeComponent();
    }
}
