/*
 * Modal host window that shows any FrameworkElement as its content over an owner. Hosted views use
 * Get to find and close their host.
 */
using System.Windows;

namespace ZalveLix.Views;

/// <summary>
/// 弹窗宿主窗口：承载一个视图
/// </summary>
public partial class VDialogPageView : Window
{
    public VDialogPageView(FrameworkElement view)
    {
        InitializeComponent();
        Title = VConst.ProductName;
        Content = view;
    }

    /// <summary>
    /// 以当前活动窗口为父窗口弹出视图
    /// </summary>
    public static bool? ShowDialog(FrameworkElement view)
    {
        // Prefers the currently active window; with none active, or no Application, it falls back
        // to V.MainWindow.
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive) ?? V.MainWindow;
        return ShowDialog(owner, view);
    }

    /// <summary>
    /// 以指定父窗口弹出视图
    /// </summary>
    public static bool? ShowDialog(Window? owner, FrameworkElement view)
    {
        var window = new VDialogPageView(view);
        // With no loaded owner the dialog is centred on screen instead.
        if (owner != null && owner.IsLoaded)
        {
            window.Owner = owner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        return window.ShowDialog();
    }

    /// <summary>
    /// 获取承载该视图的弹窗（未承载时为 null）
    /// </summary>
    public static Window? Get(FrameworkElement? view)
    {
        // Null for a null view, an unhosted view, or a view inside a window of another type.
        return view == null ? null : GetWindow(view) as VDialogPageView;
    }
}
