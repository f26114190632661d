/*
 * A plain record of one cloud phone connection attempt. Its string fields default to empty, so
 * none starts as null.
 */
namespace ZalveLix.Models;

/// <summary>
/// 云机连接日志
/// </summary>
public class CardLinkLogModel
{
    public string imageQuality { get; set; } = "";
    public long resourceId { get; set; }
    public long cardInfoId { get; set; }
    public long userCardId { get; set; }
    public string transferServerIp { get; set; } = "";
    public string linkStartTime { get; set; } = "";
    public string linkEndTime { get; set; } = "";

    /// <summary>
    /// 连接方式
    /// </summary>
    public int linkWay { get; set; }

    /// <summary>
    /// 推流状态
    /// </summary>
    public int plugFowStatus { get; set; }

    public string logContent { get; set; } = "";

    /// <summary>
    /// 耗时（毫秒）
    /// </summary>
    public int timeConsuming { get; set; }
}
