using System.Collections.Concurrent;
using System.Windows;
using ZalveLix.ViewModels;

namespace ZalveLix
{
    public static partial class V
    {
        /// <summary>
        /// 已打开的云机窗口（云机 ID → 窗口）
        /// </summary>
        public static ConcurrentDictionary<long, Window> OpenedWindows => OpenedStreams.Windows;

        /// <summary>
        /// 已打开的云机窗口的视图模型（云机 ID → 视图模型）
        /// </summary>
        public static ConcurrentDictionary<long, VMediaChannelViewModel> OpenedVM => OpenedStreams.ViewModels;

        /// <summary>
        /// 首次用到时才创建，V 加载时不碰 WPF 类型
        /// </summary>
        private static class OpenedStreams
        {
            /// <summary>
            /// Both maps are created together the first time either property is read, and they live
            /// for the rest of the process.
            /// </summary>
            public static readonly ConcurrentDictionary<long, Window> Windows = new();

            public static readonly ConcurrentDictionary<long, VMediaChannelViewModel> ViewModels = new();
        }
    }
}
