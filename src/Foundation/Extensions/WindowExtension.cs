/*
 * Brings a window to the front. A minimized window is first restored to Normal, then the window is
 * shown and activated, so a maximized window stays maximized.
 */
using System.Windows;

namespace ZalveLix.Foundation.Extensions;
internal static class WindowExtension
{
    /// <summary>
    /// 激活到前台
    /// </summary>
    public static void ShowAndActivate(this Window window)
    {
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Show();
        window.Activate();
    }
}
