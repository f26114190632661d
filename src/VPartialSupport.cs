/*
 * Turns a backend data array of failed device resource IDs into a set, filters the IDs a batch
 * request attempted down to those in the set, and presents the result in a message dialog. The
 * outputs chain: the set from ParseFailedIdSet is what IntersectFailedResourceIds expects, and its
 * string list feeds both dialogs, whose shared copy hyperlink puts those IDs on the clipboard.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using ZalveLix.Foundation.Extensions;
using ZalveLix.ViewModels;
using ZalveLix.WindowViews;

namespace ZalveLix
{
    public static class VPartialSupport
    {
        /// <summary>
        /// 解析后端 data 字段中的失败设备资源 ID 集合
        /// </summary>
        public static HashSet<long> ParseFailedIdSet(JsonElement data)
        {
            var failedSet = new HashSet<long>();
            // Any non-array data yields an empty set rather than an error.
            if (data.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in data.EnumerateArray())
                {
                    // Only string elements that parse as long count. For ["12","x",7,"12"], the
                    // set is {12}, because 7 is a JSON number and the duplicate collapses.
                    if (item.ValueKind == JsonValueKind.String
                        && long.TryParse(item.GetString(), out long id))
                    {
                        failedSet.Add(id);
                    }
                }
            }
            return failedSet;
        }

        /// <summary>
        /// 从本次请求的资源 ID 列表中筛选出失败的 ID 字符串
        /// </summary>
        public static List<string> IntersectFailedResourceIds(IEnumerable<long> attemptedResourceIds, HashSet<long> failedSet)
        {
            // Order and duplicates follow the attempted list: attempted [5,3,5] with failed {5}
            // gives ["5","5"].
            return attemptedResourceIds
                .Where(failedSet.Contains)
                .Select(x => x.ToString())
                .ToList();
        }

        /// <summary>
        /// 显示部分设备不支持的确认弹窗
        /// </summary>
        /// <param name="failedCount">失败设备数</param>
        /// <param name="retryCount">将执行的设备数</param>
        /// <param name="status">后端返回状态码</param>
        /// <param name="failedResourceIds">已排除的设备编号列表</param>
        /// <param name="title">弹窗标题</param>
        /// <param name="owner">父窗口，默认主窗口</param>
        public static bool? ShowPartialFailedConfirmDialog(
            int failedCount,
            int retryCount,
            int status,
            List<string> failedResourceIds,
            string title = "批量操作确认",
            Window? owner = null)
        {
            // A null owner falls back to V.MainWindow. The null-forgiving operator suppresses only
            // the warning, not a null value.
            owner ??= V.MainWindow!;

            var copyLink = CreateCopyIdLink(failedResourceIds);
            // The runs join with no separators; the leading \n in the fifth run starts the second
            // line, and the red and blue runs highlight the two counts.
            var inlines = new List<Inline>
            {
                new Run("有") { Foreground = "#333333".Brush(), FontSize = 16 },
                new Run($"{failedCount}") { Foreground = "#FE5C5B".Brush(), FontSize = 16 },
                new Run("台设备暂不支持该操作，已自动排除") { Foreground = "#333333".Brush(), FontSize = 16 },
                copyLink,
                new Run("\n将对剩余") { Foreground = "#333333".Brush(), FontSize = 16 },
                new Run($"{retryCount}") { Foreground = "#3B7FFF".Brush(), FontSize = 16 },
                new Run($"台设备执行，确认继续吗？[{status}]") { Foreground = "#333333".Brush(), FontSize = 16 }
            };

            return VMessageDialogViewModel.ShowDialog(
                owner,
                title,
                inlines);
        }

        /// <summary>
        /// 显示当前业务无可用设备、无法继续本次操作的确认弹窗
        /// </summary>
        /// <param name="failedCount">失败设备数</param>
        /// <param name="status">后端返回状态码</param>
        /// <param name="failedResourceIds">已排除的设备编号列表</param>
        /// <param name="owner">父窗口，默认主窗口</param>
        public static bool? ShowNoAvailableDeviceDialog(
            int failedCount,
            int status,
            List<string> failedResourceIds,
            Window? owner = null)
        {
            owner ??= V.MainWindow!;
            string title = "提示";
            var copyLink = CreateCopyIdLink(failedResourceIds);
            var inlines = new List<Inline>
            {
                new Run("有") { Foreground = "#333333".Brush(), FontSize = 16 },
                new Run($"{failedCount}") { Foreground = "#FE5C5B".Brush(), FontSize = 16 },
                new Run("台设备暂不支持该操作，已自动排除") { Foreground = "#333333".Brush(), FontSize = 16 },
                copyLink,
                new Run("\n无可用设备可执行本次操作，请重新选择设备。") { Foreground = "#333333".Brush(), FontSize = 16 },
                new Run($"[{status}]") { Foreground = "#FE5C5B".Brush(), FontSize = 16 }
            };

            // Uses the no-cancel dialog variant, unlike the partial-failure prompt.
            return VMessageDialogViewModel.ShowDialogNoCancel(
                owner,
                title,
                inlines);
        }

        /// <summary>
        /// 创建复制设备 ID 的超链接（供提示弹窗复用）
        /// </summary>
        private static Hyperlink CreateCopyIdLink(List<string> failedResourceIds)
        {
            var hyperlink = new Hyperlink(new Run("【复制查看设备ID】") { FontSize = 16 })
            {
                // Setting TextDecorations to null removes the underline a Hyperlink has by
                // default.
                Foreground = "#3B7FFF".Brush(),
                TextDecorations = null
            };
            hyperlink.Click += (_, _) =>
            {
                // The list is captured by reference and joined at click time, e.g. ["12","7"]
                // copies as "12,7".
                Clipboard.SetDataObject(string.Join(",", failedResourceIds));
                VToastBox.ShowSuccess("已复制设备ID");
            };
            return hyperlink;
        }
    }
}
