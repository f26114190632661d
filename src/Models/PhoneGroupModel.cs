namespace ZalveLix.Models;

/// <summary>
/// 云机分组
/// </summary>
public class PhoneGroupModel
{
    public int id { get; set; }

    public string groupName { get; set; } = "";

    /// <summary>
    /// 本地显示顺序
    /// </summary>
    public int DisplayOrder { get; set; }
}

/// <summary>
/// 本地保存的分组顺序
/// </summary>
public record GroupOrderData(int GroupId, int Order);
