/*
 * Shows a search panel defined entirely in XAML; any DataContext comes from outside this class.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalveLix.Views.CloudPhone
{
    /// <summary>
    /// MultipleSearchView.xaml 的交互逻辑
    /// </summary>
    public partial class MultipleSearchView : UserControl
    {
        public MultipleSearchView()
        {
            this.InitializeComponent();
        }
    }
}
