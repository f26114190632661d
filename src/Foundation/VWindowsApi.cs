/*
 * Opens Windows Explorer on a folder, selecting a file when one is named. A launch failure is
 * logged instead of thrown.
 */
using System.Diagnostics;
using Serilog;

namespace ZalveLix.Foundation;

/// <summary>
/// Windows 系统功能
/// </summary>
public static class VWindowsApi
{
    /// <summary>
    /// 在资源管理器中打开目录并选中文件（文件名为空时只打开目录）
    /// </summary>
    public static void OpenFolderAndSelectItem(string folder, string fileName)
    {
        try
        {
            // Example: folder C:\a and file b.txt give the arguments /select,"C:\a\b.txt".
            string args = string.IsNullOrEmpty(fileName)
                ? $"\"{folder}\""
                : $"/select,\"{Path.Combine(folder, fileName)}\"";
            Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            Log.Error(e, nameof(OpenFolderAndSelectItem));
        }
    }
}
