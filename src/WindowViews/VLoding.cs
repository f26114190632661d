/*
 * Shows one borderless loading window at a time, tracked in static fields, and disables its owner
 * while it is open. Each call first closes any previous window and re-enables the previously
 * disabled owner. It then builds a new window only when show is true.
 */
using System.Windows;
using System.Windows.Controls;
using ZalveLix.Foundation.Extensions;

namespace ZalveLix.WindowViews;

/// <summary>
/// 加载中遮挡
/// </summary>
public static class VLoding
{
    private static Window? loading;
    /// <summary>
    /// The owner disabled by the last show call, so a later call can re-enable it even when passed
    /// a different owner.
    /// </summary>
    private static Window? disabledOwner;

    /// <summary>
    /// 显示（true）或关闭（false）加载中；显示期间父窗口不可操作
    /// </summary>
    public static void Loading(Window? owner, bool show)
    {
        loading?.Close();
        loading = null;
        if (disabledOwner != null) disabledOwner.IsEnabled = true;
        disabledOwner = null;
        if (!show) return;

        bool hasOwner = owner != null && owner.IsLoaded;
        loading = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            ShowInTaskbar = false,
            Content = new Border
            {
                Background = "#333333".Brush(),
                Padding = new Thickness(24, 16, 24, 16),
                Child = new TextBlock { Text = "加载中...", Foreground = "#FFFFFF".Brush(), FontSize = 14 }
            },
            WindowStartupLocation = hasOwner ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        if (hasOwner)
        {
            loading.Owner = owner;
            // Disabled only when it became the loading window's owner; an unloaded or null owner
            // is left as is.
            owner!.IsEnabled = false;
            disabledOwner = owner;
        }
        loading.Show();
    }
}
