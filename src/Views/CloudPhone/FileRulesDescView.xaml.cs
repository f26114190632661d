/*
 * Shows a panel defined entirely in XAML; the constructor only loads the markup.
 */
using System.Windows.Controls;

namespace ZalveLix.Views.CloudPhone
{
    public partial class FileRulesDescView : UserControl
    {
        public FileRulesDescView()
        {
            this.InitializeComponent();
        }
    }
}
