using System.Windows;
using System.Windows.Controls;
using ZalveLix.Foundation.Extensions;

namespace ZalveLix.WindowViews;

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
        Show(V.MainWindow, text, "#3B7FFF", 2000);
    }

    private static void Show(Window? owner, string text, string color, int ms)
    {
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
                Child = new TextBlock { Text = text, Foreground = "#FFFFFF".Brush(), FontSize = 14 }
            },
            WindowStartupLocation = owner != null && owner.IsLoaded ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        if (owner != null && owner.IsLoaded) toast.Owner = owner;
        toast.Show();
        VTimer.Timerout(ms, _ => toast.Close());
    }
}
