/*
 * Shows a count panel defined entirely in XAML, with no logic in the code behind.
 */
using System.Windows.Controls;

namespace ZalveLix.Views.CloudPhone
{
    /// <summary>
    /// MultiSelectCountView.xaml 的交互逻辑
    /// </summary>
    public partial class MultiSelectCountView : UserControl
    {
        public MultiSelectCountView()
        {
            this.InitializeComponent();
        }
    }
}
