using SQLite;

namespace ZalveLix.Models;

/// <summary>
/// 云机应用（常用应用存于本地 SQLite）
/// </summary>
[Table("app_package")]
public class AppPackageModel
{
    [PrimaryKey]
    public string PackageName { get; set; } = "";

    public string AppName { get; set; } = "";

    /// <summary>
    /// PaaS 通道返回的应用名
    /// </summary>
    [Ignore]
    public string? Label { get; set; }

    /// <summary>
    /// PaaS 通道返回的包名
    /// </summary>
    [Ignore]
    public string? PackageName2 { get; set; }
}
