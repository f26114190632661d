using System.Windows.Input;

namespace ZalveLix.Foundation.External;

/// <summary>
/// WPF 按键到 Android 键值（KeyEvent.KEYCODE_*）的映射
/// </summary>
public static class AndroidKeyCode
{
    /// <summary>
    /// 取按键对应的 Android 键值，没有对应的返回 0（KEYCODE_UNKNOWN）
    /// </summary>
    public static int GetKeyCode(Key key) => key switch
    {
        >= Key.A and <= Key.Z => 29 + (key - Key.A),
        >= Key.D0 and <= Key.D9 => 7 + (key - Key.D0),
        >= Key.NumPad0 and <= Key.NumPad9 => 144 + (key - Key.NumPad0),
        >= Key.F1 and <= Key.F12 => 131 + (key - Key.F1),
        Key.Left => 21,
        Key.Up => 19,
        Key.Right => 22,
        Key.Down => 20,
        Key.Enter => 66,
        Key.Back => 67,
        Key.Delete => 112,
        Key.Tab => 61,
        Key.Space => 62,
        Key.Escape => 111,
        Key.Home => 122,
        Key.End => 123,
        Key.PageUp => 92,
        Key.PageDown => 93,
        Key.Insert => 124,
        Key.CapsLock => 115,
        Key.LeftShift => 59,
        Key.RightShift => 60,
        Key.LeftCtrl => 113,
        Key.RightCtrl => 114,
        Key.LeftAlt => 57,
        Key.RightAlt => 58,
        Key.OemComma => 55,
        Key.OemPeriod => 56,
        Key.OemMinus => 69,
        Key.OemPlus => 70,
        Key.OemSemicolon => 74,
        Key.OemQuestion => 76,
        Key.OemTilde => 68,
        Key.OemOpenBrackets => 71,
        Key.OemCloseBrackets => 72,
        Key.OemPipe => 73,
        Key.OemQuotes => 75,
        Key.Multiply => 155,
        Key.Add => 157,
        Key.Subtract => 156,
        Key.Divide => 154,
        Key.Decimal => 158,
        _ => 0,
    };
}
