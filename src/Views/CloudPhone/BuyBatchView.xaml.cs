/*
 * Code-behind for the batch purchase page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// 批量购买（计费页面，本程序不重建）
/// </summary>
public partial class BuyBatchView : UserControl
{
    public BuyBatchView()
    {
        InitializeComponent();
    }
}
