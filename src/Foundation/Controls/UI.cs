/*
 * Declares the attached Url property, a string that defaults to empty. Any element can carry it,
 * reading it with GetUrl and writing it with SetUrl.
 */
using System.Windows;

namespace ZalveLix.Foundation.Controls;

/// <summary>
/// 界面附加属性
/// </summary>
public static class UI
{
    /// <summary>
    /// 控件对应的相对地址
    /// </summary>
    public static readonly DependencyProperty UrlProperty =
        DependencyProperty.RegisterAttached("Url", typeof(string), typeof(UI), new PropertyMetadata(""));

    public static string GetUrl(DependencyObject obj) => (string)obj.GetValue(UrlProperty);

    public static void SetUrl(DependencyObject obj, string value) => obj.SetValue(UrlProperty, value);
}
