/*---------------- ImageHelper.cs --------------------*/
using System.Windows;

namespace ZalveLix
{
    /// <summary>
    /// Registers three attached properties typed as object, with no metadata, so each reads null
    /// until set and setting one triggers no callback here. The values live on the target
    /// DependencyObject rather than in this class, and the paired static Get/Set methods are what
    /// let XAML write ImageHelper.MouseOverImage on an element. The property names passed to
    /// RegisterAttached must keep matching the Get/Set suffixes for that syntax to resolve.
    /// </summary>
    public class ImageHelper
    {
        // 附加属性 MouseOverImage
        public static readonly DependencyProperty MouseOverImageProperty =
            DependencyProperty.RegisterAttached("MouseOverImage", typeof(object), typeof(ImageHelper));

        public static object GetMouseOverImage(DependencyObject obj)
        {
            // Any value is accepted, since the property type is object and no validation callback
            // is registered.
            return obj.GetValue(MouseOverImageProperty);
        }

        public static void SetMouseOverImage(DependencyObject obj, object value)
        {
            // Stores the value on obj itself, so each element keeps its own image independently of
            // others.
            obj.SetValue(MouseOverImageProperty, value);
        }

        // 附加属性 MouseOutImage
        public static readonly DependencyProperty MouseOutImageProperty =
            DependencyProperty.RegisterAttached("MouseOutImage", typeof(object), typeof(ImageHelper));

        public static object GetMouseOutImage(DependencyObject obj)
        {
            return obj.GetValue(MouseOutImageProperty);
        }

        public static void SetMouseOutImage(DependencyObject obj, object value)
        {
            obj.SetValue(MouseOutImageProperty, value);
        }

        // 附加属性 SelectedImage
        public static readonly DependencyProperty SelectedImageProperty =
            DependencyProperty.RegisterAttached("SelectedImage", typeof(object), typeof(ImageHelper));

        public static object GetSelectedImage(DependencyObject obj)
        {
            return obj.GetValue(SelectedImageProperty);
        }

        public static void SetSelectedImage(DependencyObject obj, object value)
        {
            obj.SetValue(SelectedImageProperty, value);
        }
    }
}
