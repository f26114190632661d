/*---------------- ButtonHelper.cs --------------------*/
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalveLix.Foundation.Extensions;
using Color = System.Windows.Media.Color;

namespace ZalveLix
{
    /// <summary>
    /// Declares no members and holds no state, so using it adds no behavior.
    /// </summary>
    public class ButtonHelper
    {
    }
}
