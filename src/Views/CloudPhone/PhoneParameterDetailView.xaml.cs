/*
 * Shows phone parameter details for an injected view model, which is stored, set as DataContext
 * and given this view before the XAML loads. The close button delegates to the model.
 */
using System.Windows.Controls;

using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// PhoneParameterDetailView.xaml 的交互逻辑
/// </summary>
public partial class PhoneParameterDetailView : UserControl
{
    public PhoneParameterDetailViewModel ViewModel { get; set; }

    public PhoneParameterDetailView(PhoneParameterDetailViewModel vm)
    {
        ViewModel = vm;
        DataContext = ViewModel;
        vm.View = this;
        this.InitializeComponent();
    }

    private void Close_Click(object sender, System.Windows.RoutedEventArgs e) => ViewModel.Close();
}
