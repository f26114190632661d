namespace ZalveLix.Models;

/// <summary>
/// 云机列表数据
/// </summary>
public class DataEx<T>
{
    public List<T> diskInfo { get; set; } = [];
}

/// <summary>
/// 分页列表数据
/// </summary>
public class PageListModel<T>
{
    public List<T> list { get; set; } = [];

    public int total { get; set; }
}
