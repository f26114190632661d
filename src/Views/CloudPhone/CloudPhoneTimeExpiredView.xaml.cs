/*
 * Binds the expiry notice to its view model. There are no handlers or field; the view model is
 * reached only through DataContext.
 */
using System.Windows.Controls;
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// 云手机到期提示
/// </summary>
public partial class CloudPhoneTimeExpiredView : UserControl
{
    public CloudPhoneTimeExpiredView(CloudPhoneTimeExpiredViewModel vm)
    {
        vm.View = this;
        DataContext = vm;
        InitializeComponent();
    }
}
