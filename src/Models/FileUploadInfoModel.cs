namespace ZalveLix.Models;

/// <summary>
/// 已上传的文件
/// </summary>
public class FileUploadInfoModel
{
    public long id { get; set; }

    public string fileName { get; set; } = "";

    /// <summary>
    /// 后缀，如 .apk
    /// </summary>
    public string suffix { get; set; } = "";
}

/// <summary>
/// 文件推送记录
/// </summary>
public class FilePushRecordModel
{
    public long userCardId { get; set; }

    public long userFileId { get; set; }

    public string fileName { get; set; } = "";

    /// <summary>
    /// 推送状态 0推送中 1成功 2失败
    /// </summary>
    public int status { get; set; }
}
