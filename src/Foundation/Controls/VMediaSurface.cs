/*
 * Embeds a native child window in the WPF tree. HwndHost calls BuildWindowCore to create a plain
 * "static" window under the given parent and DestroyWindowCore to release it. The handle it
 * returns is the one WPF exposes as Handle.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace ZalveLix.Foundation.Controls;

/// <summary>
/// 原生画面宿主：给串流 SDK 一个子窗口句柄用来渲染（建好时隐藏，首帧后显示）
/// </summary>
public class VMediaSurface : HwndHost
{
    private const int WS_CHILD = 0x40000000;
    private const int WS_CLIPCHILDREN = 0x02000000;

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        // WS_CHILD binds the window to the WPF parent and WS_CLIPCHILDREN keeps it from painting
        // over its own children. The 1×1 size is only a start, because the host resizes it during
        // layout.
        var hwnd = CreateWindowEx(0, "static", "", WS_CHILD | WS_CLIPCHILDREN, 0, 0, 1, 1, hwndParent.Handle, 0, 0, 0);
        return new HandleRef(this, hwnd);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        DestroyWindow(hwnd.Handle);
    }

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyWindow(nint hwnd);
}
