namespace ZalveLix
{
    /// <summary>
    /// 集合扩展
    /// </summary>
    public static class EnumerableExtends
    {
        /// <summary>
        /// 同时对每一项执行异步操作（在调用方线程上开始），全部完成后返回
        /// </summary>
        public static Task ForEachAsync<T>(this IEnumerable<T> source, Func<T, CancellationToken, ValueTask> body)
            => Task.WhenAll(source.Select(item => body(item, CancellationToken.None).AsTask()));
    }
}
