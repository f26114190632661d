/*
 * Adds a ForEach extension that runs an action on each item of any sequence, in enumeration order.
 */
namespace ZalveLix
{
    /// <summary>
    /// 通用静态方法
    /// </summary>
    public static class VStatic
    {
        /// <summary>
        /// 对集合中每一项执行操作
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }
    }
}
