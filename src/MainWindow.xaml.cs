/*
 * Builds the view model, gives it a reference back to this window, binds it as DataContext and
 * opens the cloud phone page. Each navigation button handler calls one view model navigation
 * method.
 */
using System.Windows;
using ZalveLix.ViewModels;

namespace ZalveLix
{
    /// <summary>
    /// 主窗口
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindowViewModel VM { get; }

        public MainWindow()
        {
            InitializeComponent();
            Title = VConst.ProductName;
            VM = new MainWindowViewModel { View = this };
            DataContext = VM;
            VM.ToCloudPhone();
        }

        private void CloudPhone_Click(object sender, RoutedEventArgs e) => VM.ToCloudPhone();

        private void Upload_Click(object sender, RoutedEventArgs e) => VM.ToUpload();

        private void Buy_Click(object sender, RoutedEventArgs e) => VM.ToBuy();
    }
}
