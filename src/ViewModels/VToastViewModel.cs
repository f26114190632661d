/*
 * Thin wrapper over VToastBox that fills in colours: a null background becomes #333333 and a null
 * foreground becomes #FFFFFF.
 */
using System.Windows;
using ZalveLix.WindowViews;

namespace ZalveLix.ViewModels;

/// <summary>
/// 轻提示（背景色、文字色为十六进制颜色，null 取默认）
/// </summary>
public static class VToastViewModel
{
    private const string DefaultBackground = "#333333";

    /// <summary>
    /// 在主窗口上提示
    /// </summary>
    public static void Show(string text, string? background = null, string? foreground = null, double fontSize = 14, int ms = 2000)
    {
        // The defaults of font size 14 and 2000 ms apply only through this overload; the owner
        // overload requires every argument.
        Show(V.MainWindow, text, background, foreground, fontSize, ms);
    }

    /// <summary>
    /// 在指定窗口上提示
    /// </summary>
    public static void Show(Window? owner, string text, string? background, string? foreground, double fontSize, int ms)
    {
        VToastBox.Show(owner, text, background ?? DefaultBackground, ms, foreground: foreground ?? "#FFFFFF", fontSize: fontSize);
    }
}
