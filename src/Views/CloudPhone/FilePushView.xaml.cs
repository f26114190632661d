/*
 * Shows a file-push panel for an injected view model, giving the model a back-reference to this
 * view and binding it before the XAML loads.
 */
using System.Windows.Controls;
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Views.CloudPhone
{
    public partial class FilePushView : UserControl
    {
        public FilePushView(FilePushViewModel vm)
        {
            vm.View = this;
            this.DataContext = vm;
            this.InitializeComponent();
        }
    }
}
