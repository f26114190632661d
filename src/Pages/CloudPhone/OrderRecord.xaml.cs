/*
 * Hosts the order record view, with no logic beyond loading its XAML.
 */
using System.Windows.Controls;

namespace ZalveLix.Pages.CloudPhone;

/// <summary>
/// 订单记录（计费页面，本程序不重建）
/// </summary>
public partial class OrderRecord : UserControl
{
    public OrderRecord()
    {
        InitializeComponent();
    }
}
