using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using ZalveLix.Foundation.Extensions;

namespace ZalveLix
{
    public static partial class V
    {
        /// <summary>
        /// Settings load on first access, not at startup.
        /// </summary>
        private static readonly Lazy<VUserSettings> userSettings = new(VUserSettings.Load);

        /// <summary>
        /// 用户设置
        /// </summary>
        public static VUserSettings UserSettings => userSettings.Value;

        /// <summary>
        /// 自然排序比较器
        /// </summary>
        public static VNaturalSortComparer NaturalSortComparer => VNaturalSortComparer.Instance;

        /// <summary>
        /// 连接日志上报开关
        /// </summary>
        public static bool CardLinkLogSwitch { get; set; } = true;

        /// <summary>
        /// 当前 UTC 毫秒时间戳（自 1970-01-01）
        /// </summary>
        public static long MillisecondTimestampUTC1970 => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// 把 source 的同名可写属性值复制到 target（null 值与本地字段 [JsonIgnore] 不覆盖）
        /// </summary>
        public static void ObjectByCopy(object target, object source)
        {
            var targetType = target.GetType();
            foreach (var p in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Skips write-only properties, indexers and source properties marked [JsonIgnore].
                if (!p.CanRead || p.GetIndexParameters().Length > 0 || p.IsDefined(typeof(System.Text.Json.Serialization.JsonIgnoreAttribute), true)) continue;
                var value = p.GetValue(source);
                // Null never overwrites, so the target keeps its existing value.
                if (value == null) continue;
                var targetProperty = targetType.GetProperty(p.Name, BindingFlags.Public | BindingFlags.Instance);
                // Matched by name. Copied only if the target is writable, not an indexer and its
                // type accepts the value; other mismatches are skipped silently. References are
                // shared, not cloned.
                if (targetProperty is { CanWrite: true } && targetProperty.GetIndexParameters().Length == 0 && targetProperty.PropertyType.IsInstanceOfType(value))
                {
                    targetProperty.SetValue(target, value);
                }
            }
        }

        /// <summary>
        /// 在可视树中查找第一个 T 类型的子元素（深度优先，含自身）
        /// </summary>
        public static T? FindVisualChild<T>(DependencyObject? element) where T : class
        {
            return element as T ?? UIExtension.FindVisualChildren<DependencyObject>(element!).OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// 滚动条是否已到底部（内容可滚动时）
        /// </summary>
        public static bool IsBottomScrollView(ScrollViewer sv)
        {
            // One pixel of tolerance: with ScrollableHeight 500, an offset of 499.2 counts as the
            // bottom. Content that can't scroll returns false.
            return sv.ScrollableHeight > 0 && sv.VerticalOffset >= sv.ScrollableHeight - 1;
        }
    }
}
