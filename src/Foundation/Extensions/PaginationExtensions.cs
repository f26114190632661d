/*
 * Cuts one page out of a sequence and reports paging metadata. A page number below 1 becomes 1 and
 * a page size below 1 becomes 10, while a page past the end is not clamped. The source is
 * enumerated twice, once for Count and once for Skip/Take.
 */
namespace ZalveLix.Foundation.Extensions;

public static class PaginationExtensions
{

    /// <summary>
    /// 对可枚举集合进行分页处理
    /// </summary>
    /// <typeparam name="T">集合元素类型</typeparam>
    /// <param name="source">数据源</param>
    /// <param name="page">当前页码(默认1)</param>
    /// <param name="pageSize">每页数量(默认10)</param>
    /// <returns>分页结果对象</returns>
    public static PaginationResult<T> Paginate<T>(
        this IEnumerable<T> source,
        int page = 1,
        int pageSize = 10)
    {
        // 参数验证
        if (page < 1) page = 1;
        // A page past the last one yields empty Data, with HasNext false and HasPrevious true.
        if (pageSize < 1) pageSize = 10;

        // 计算总条目和总页数
        var total = source.Count();
        // With 25 items and pageSize 10 this gives 3 pages, and page 3 holds 5 items. With 0 items
        // it gives 0 pages, so page 1 returns an empty list.
        var totalPages = (int)Math.Ceiling(total / (double)pageSize);

        // 执行分页操作
        var data = source
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .ToList();

        return new PaginationResult<T>
        {
            Data = data,
            Page = page,
            PageSize = pageSize,
            Total = total,
            TotalPages = totalPages,
            HasNext = page < totalPages,
            HasPrevious = page > 1
        };
    }
}
