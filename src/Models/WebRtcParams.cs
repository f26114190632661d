namespace ZalveLix.Models;

/// <summary>
/// 媒体流统计（延迟、分辨率、帧率、码率）
/// </summary>
public class WebRtcParams
{
    /// <summary>
    /// 往返延迟（毫秒）
    /// </summary>
    public double CurrentRoundTripTime { get; set; }

    /// <summary>
    /// 画面宽
    /// </summary>
    public int FrameWidth { get; set; }

    /// <summary>
    /// 画面高
    /// </summary>
    public int FrameHeight { get; set; }

    /// <summary>
    /// 帧率
    /// </summary>
    public double FramesPerSecond { get; set; }

    /// <summary>
    /// 码率
    /// </summary>
    public double PreReceive { get; set; }
}
