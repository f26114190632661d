/*
 * WPF helpers for resource lookup and visual-tree search. StyleResource and ResourceValue cast the
 * result of FindResource, which throws when the key is missing. FindVisualChild follows only the
 * first child at each level, while FindVisualChildren lazily walks every descendant depth-first.
 */
using System.Windows;
using System.Windows.Media;

namespace ZalveLix.Foundation.Extensions;

public static class UIExtension
{
    /// <summary>
    /// 获取相对Uri
    /// </summary>
    public static Uri GetRelativeUri(this DependencyObject sender)
    {
        // UriKind.Relative makes the Uri constructor throw UriFormatException if the returned
        // string is an absolute URI.
        return new Uri(Controls.UI.GetUrl(sender), UriKind.Relative);
    }

    /// <summary>
    /// 获取指定样式资源
    /// <para>确保样式存在</para>
    /// </summary>
    public static Style StyleResource(this FrameworkElement element, string name)
    {
        // FindResource searches up the element tree and then the application resources. A missing
        // key throws ResourceReferenceKeyNotFoundException, and a value that is not a Style throws
        // InvalidCastException.
        return (Style)element.FindResource(name);
    }

    /// <summary>
    /// 资源XAML取值
    /// <para>确保资源key存在</para>
    /// </summary>
    public static T ResourceValue<T>(this FrameworkElement element, string name)
    {
        return (T)element.FindResource(name);
    }

    /// <summary>
    /// 获取第一个子对象
    /// </summary>
    /// <returns>The visual child.</returns>
    /// <param name="element">Element.</param>
    public static T FindVisualChild<T>(this DependencyObject element) where T : class
    {
        // Returns the element itself if it is already a T; otherwise it descends only through
        // child index 0. So in a Grid whose first child is a Border and second a TextBox,
        // searching for a TextBox returns null unless one sits under the Border.
        while (element != null)
        {
            if (element is T)
            {
                return (element as T);
            }
            else
            {
                if (VisualTreeHelper.GetChildrenCount(element) == 0) return null;
                element = VisualTreeHelper.GetChild(element, 0);
            }
        }
        return null;
    }

    /// <summary>
    /// 查找对象的所有子对象
    /// </summary>
    public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
    {
        if (depObj != null)
        {
            // Each parent is yielded before its descendants, and siblings are visited left to
            // right. This is a plain static method, not an extension, and nothing runs until the
            // caller iterates.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                if (child != null && child is T)
                {
                    yield return (T)child;
                }

                foreach (T childOfChild in FindVisualChildren<T>(child))
                {
                    yield return childOfChild;
                }
            }
        }
    }
}
