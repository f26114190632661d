namespace ZalveLix.Models;

/// <summary>
/// 群控会话
/// </summary>
public class MultiControlModel
{
    public string sessionId { get; set; } = "";

    /// <summary>
    /// 群控 websocket 连接
    /// </summary>
    public List<string> links { get; set; } = [];

    /// <summary>
    /// 加入失败的云机
    /// </summary>
    public List<long>? failList { get; set; }

    /// <summary>
    /// PaaS 主控云机
    /// </summary>
    public long paasMasterId { get; set; }
}
