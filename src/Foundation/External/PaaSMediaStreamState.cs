namespace ZalveLix.Foundation.External;

/// <summary>
/// PaaS 媒体流连接状态
/// </summary>
public enum PaaSMediaStreamState
{
    /// <summary>
    /// 准备（未连接）
    /// </summary>
    Ready = 0,

    /// <summary>
    /// 连接中
    /// </summary>
    Connecting,

    /// <summary>
    /// 已连接
    /// </summary>
    Connected,

    /// <summary>
    /// 已断开
    /// </summary>
    Disconnected,

    /// <summary>
    /// 连接失败
    /// </summary>
    Failed,

    /// <summary>
    /// 连接超时
    /// </summary>
    Timeout,

    /// <summary>
    /// 已释放
    /// </summary>
    Disposed,
}
