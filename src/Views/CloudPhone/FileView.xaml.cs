/*
 * Creates its own file-list view model, binds it, and forwards the load, upload, back and push
 * events to it. Push receives the rows currently selected in FileList as a new list.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalveLix.Views.CloudPhone
{
    /// <summary>
    /// FileView.xaml 的交互逻辑
    /// </summary>
    public partial class FileView : UserControl
    {
        public FileView()
        {
            // The property initializer has already created ViewModel. The markup loads before
            // DataContext is set, so bindings start without a context and resolve once it is
            // assigned.
            this.InitializeComponent();
            DataContext = ViewModel;
            ViewModel.View = this;
        }

        public ViewModels.CloudPhone.FileViewModel ViewModel { get; } = new();

        private void UserControl_Loaded(object sender, RoutedEventArgs e) => ViewModel.Loaded();

        private void Upload_Click(object sender, RoutedEventArgs e) => ViewModel.Upload();

        private void Back_Click(object sender, RoutedEventArgs e) => ViewModel.Back();

        /// <summary>
        /// The cast throws if any selected row is not a FileUploadInfoModel.
        /// </summary>
        private void Push_Click(object sender, RoutedEventArgs e) => ViewModel.Push(FileList.SelectedItems.Cast<Models.FileUploadInfoModel>().ToList());
    }
}
