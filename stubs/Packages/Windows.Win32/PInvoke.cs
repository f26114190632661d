// 替身：Microsoft.Windows.CsWin32 生成的 PInvoke 调用（本处不提供该包），以 user32 的 DllImport 写出项目用到的几个。
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Windows.Win32
{
    /// <summary>
    /// Win32 调用
    /// </summary>
    public static class PInvoke
    {
        [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern HWND FindWindow(string? lpClassName, string? lpWindowName);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ShowWindow(HWND hWnd, SHOW_WINDOW_CMD nCmdShow);
    }
}

namespace Windows.Win32.Foundation
{
    /// <summary>
    /// 窗口句柄
    /// </summary>
    public readonly struct HWND(nint value)
    {
        public readonly nint Value = value;

        public static explicit operator HWND(nint value) => new(value);

        public static implicit operator nint(HWND value) => value.Value;
    }
}

namespace Windows.Win32.UI.WindowsAndMessaging
{
    /// <summary>
    /// ShowWindow 的显示方式
    /// </summary>
    public enum SHOW_WINDOW_CMD
    {
        /// <summary>
        /// This stub defines only SW_SHOW; the CsWin32-generated enum also has the other show
        /// commands, such as SW_HIDE.
        /// </summary>
        SW_SHOW = 5,
    }
}
