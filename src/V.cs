/*
 * Holds app-wide state on V: the main window, the per-user local app data folder, and a machine
 * identifier. The identifier is the lowest-sorting non-loopback adapter MAC, or the machine name
 * if none has one. A WebView2 runtime check is also kept here.
 */
using System.Net.NetworkInformation;
using Microsoft.Web.WebView2.Core;
using ZalveLix.Foundation.Extensions;

namespace ZalveLix
{
    /// <summary>
    /// 全局公共
    /// </summary>
    public static partial class V
    {
        /// <summary>
        /// 主窗口
        /// </summary>
        public static MainWindow MainWindow { get => (MainWindow)mainWindow!; set => mainWindow = value; }

        /// <summary>
        /// 以 object 保存主窗口，使 V 不依赖 WPF 类型即可加载
        /// </summary>
        private static object? mainWindow;

        /// <summary>
        /// 应用数据目录（不存在则创建）
        /// </summary>
        public static string AppDataDir
        {
            get
            {
                // Resolves to a ZalveLix folder under the local application data path and creates
                // it on every read if missing. UserDataDir and VUserSettings therefore can write
                // beneath it without checking first.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalveLix");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// 本机标识（网卡 MAC）
        /// </summary>
        public static string? DeviceId { get; } = NetworkInterface.GetAllNetworkInterfaces()
            .Where(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(x => x.GetPhysicalAddress().GetAddressBytes())
            .Where(x => x.Length > 0)
            .Select(x => x.ToMacAddress())
            .OrderBy(x => x)
            .FirstOrDefault() ?? Environment.MachineName;

        /// <summary>
        /// 是否安装了 WebView2 运行时
        /// </summary>
        public static bool IsWebView2Install()
        {
            try
            {
                // A non-empty version string counts as installed; when no runtime is found the
                // call throws, and the catch turns that into false.
                return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
