// 替身：厂商云手机串流 SDK（PaaSSdk）的参数与状态类型，只含本项目用到的成员。
namespace PaaSSdk;

/// <summary>
/// ICE 服务器地址
/// </summary>
public sealed class IceAddressInfo(string address, string credential, int type)
{
    public string Address { get; } = address;
    public string Credential { get; } = credential;
    public int Type { get; } = type;
}

/// <summary>
/// 视频编码格式
/// </summary>
public enum StreamFormat
{
    H264 = 0,
    H265 = 1,
}

/// <summary>
/// 串流连接状态
/// </summary>
public enum CloudPhoneConnectState
{
    kConnectionConnected = 1,
    kChannelConnected = 2,
    kConnectionCompleted = 3,
    kConnectionDisconnected = 4,
    kConnectionFailed = 5,
    kConnectionClosed = 6,
}
