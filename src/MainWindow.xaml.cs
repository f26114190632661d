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
        }
    }
}
