namespace ZalveLix.Foundation.Enums;

/// <summary>
/// 云手机列表排序（保存为整数 0-5）
/// </summary>
public enum PhoneItemOrder
{
    /// <summary>
    /// 名称升序
    /// </summary>
    NameAsc,

    /// <summary>
    /// 名称降序
    /// </summary>
    NameDesc,

    /// <summary>
    /// 剩余时长升序
    /// </summary>
    TimeAsc,

    /// <summary>
    /// 剩余时长降序
    /// </summary>
    TimeDesc,

    /// <summary>
    /// 创建时间升序
    /// </summary>
    CreateTimeAsc,

    /// <summary>
    /// 创建时间降序
    /// </summary>
    CreateTimeDesc,
}
