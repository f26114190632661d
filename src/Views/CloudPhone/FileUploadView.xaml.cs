/*
 * Binds an injected upload view model to its XAML: the model gets a back-reference to this view
 * and becomes the DataContext. The choose-files, rules and close buttons each call one method on
 * it.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalveLix.Views.CloudPhone
{
    /// <summary>
    /// FileUploadView.xaml 的交互逻辑
    /// </summary>
    public partial class FileUploadView : UserControl
    {
        public FileUploadView(ViewModels.CloudPhone.FileUploadViewModel vm)
        {
            vm.View = this;
            this.DataContext = vm;
            this.InitializeComponent();
        }

        /// <summary>
        /// Casts DataContext on every access, so a click handler fails if the DataContext has been
        /// replaced by anything other than this view model.
        /// </summary>
        private ViewModels.CloudPhone.FileUploadViewModel VM => (ViewModels.CloudPhone.FileUploadViewModel)DataContext;

        private void ChooseFiles_Click(object sender, RoutedEventArgs e) => VM.ChooseFiles();

        private void ShowRules_Click(object sender, RoutedEventArgs e) => VM.ShowRules();

        private void Close_Click(object sender, RoutedEventArgs e) => VM.Close();
    }
}
