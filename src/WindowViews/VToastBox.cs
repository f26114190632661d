/*
 * Shows brief messages as borderless topmost windows that close after a delay. Each public method
 * picks a color and a duration and ends in the internal Show. That method switches to the UI
 * thread if needed, builds and centers the window, and schedules its Close through VTimer.
 */
using System.Windows;
using System.Windows.Controls;
using ZalveLix.Foundation.Extensions;

namespace ZalveLix.WindowViews;

/// <summary>
/// 轻提示状态
/// </summary>
public enum VToastState
{
    Info,
    Warning,
    Error,
}

/// <summary>
/// 轻提示
/// </summary>
public static class VToastBox
{
    /// <summary>
    /// 成功提示
    /// </summary>
    public static void ShowSuccess(string text)
    {
        // The literal equals Color's Info blue, and all three shortcuts show on V.MainWindow for
        // 2000 ms.
        Show(V.MainWindow, text, "#3B7FFF", 2000);
    }

    /// <summary>
    /// 错误提示
    /// </summary>
    public static void ShowError(string text)
    {
        Show(V.MainWindow, text, Color(VToastState.Error), 2000);
    }

    /// <summary>
    /// 警告提示
    /// </summary>
    public static void ShowWarning(string text)
    {
        Show(V.MainWindow, text, Color(VToastState.Warning), 2000);
    }

    /// <summary>
    /// 在指定窗口上提示（最小高度、最小宽度、显示毫秒数）
    /// </summary>
    public static void Show(Window? owner, string text, double minHeight, double minWidth, int ms, VToastState state = VToastState.Info)
    {
        Show(owner, text, Color(state), ms, minHeight, minWidth);
    }

    /// <summary>
    /// 在播放窗口上提示（独立置顶窗口，不被视频画面遮挡）
    /// </summary>
    public static void Show2(Window? owner, string text, double minHeight, double minWidth, int ms = 2000, VToastState state = VToastState.Info)
    {
        // Forwards unchanged to Show, since every toast is already a separate topmost window.
        Show(owner, text, minHeight, minWidth, ms, state);
    }

    /// <summary>
    /// Info and any undefined enum value get the default blue.
    /// </summary>
    private static string Color(VToastState state) => state switch
    {
        VToastState.Warning => "#FF9F1A",
        VToastState.Error => "#FE5C5B",
        _ => "#3B7FFF",
    };

    internal static void Show(Window? owner, string text, string color, int ms,
        double minHeight = 0, double minWidth = 0, string foreground = "#FFFFFF", double fontSize = 14)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // When called from another thread, the call re-queues itself on the dispatcher and returns
        // at once; with no Application it builds the window on the current thread.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.InvokeAsync(() => Show(owner, text, color, ms, minHeight, minWidth, foreground, fontSize));
            return;
        }
        var toast = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            ShowInTaskbar = false,
            Topmost = true,
            ShowActivated = false,
            Content = new Border
            {
                Background = color.Brush(),
                Padding = new Thickness(16, 8, 16, 8),
                MinHeight = minHeight,
                MinWidth = minWidth,
                Child = new TextBlock
                {
                    Text = text,
                    Foreground = foreground.Brush(),
                    FontSize = fontSize,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                }
            },
            WindowStartupLocation = owner != null && owner.IsLoaded ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        // Only a loaded owner is set, matching the CenterOwner choice above; otherwise the toast
        // centers on the screen.
        if (owner != null && owner.IsLoaded) toast.Owner = owner;
        toast.Show();
        // ShowActivated = false means showing the toast does not take focus away from the current
        // window.
        VTimer.Timerout(ms, _ => toast.Close());
    }
}
