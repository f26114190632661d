/*
 * Holds one page of items with its paging figures; every figure is a plain settable value, and
 * none is derived from the others.
 */
namespace ZalveLix.Foundation.Extensions;

/// <summary>
/// 分页结果
/// </summary>
public class PaginationResult<T>
{
    public List<T> Data { get; set; } = [];
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int Total { get; set; }
    public int TotalPages { get; set; }
    public bool HasNext { get; set; }
    public bool HasPrevious { get; set; }
}
