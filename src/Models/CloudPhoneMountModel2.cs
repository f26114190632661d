using SQLite;

namespace ZalveLix.Models;

/// <summary>
/// 云机挂载信息缓存
/// </summary>
[Table("cloud_phone_mount2")]
public class CloudPhoneMountModel2
{
    [PrimaryKey]
    public long id { get; set; }

    /// <summary>
    /// CloudPhoneModel 的 JSON
    /// </summary>
    public string model { get; set; } = "";

    public string update_date { get; set; } = "";
}
