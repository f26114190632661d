using System.Windows;

namespace ZalveLix.WindowViews;

/// <summary>
/// 窗口帮助
/// </summary>
public static class VWindow
{
    /// <summary>
    /// 关闭全部 T 类型的窗口
    /// </summary>
    public static void CloseWindows<T>() where T : Window
    {
        foreach (var window in Application.Current.Windows.OfType<T>().ToList())
        {
            window.Close();
        }
    }
}
