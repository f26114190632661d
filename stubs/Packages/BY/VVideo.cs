// 替身：厂商 WebRTC 视频播放器（命名空间 BY，本处取不到），只含 VMediaChannelViewModel 用到的成员。
// 它是渲染器：记下缩放、旋转、控制开关等状态；没有连上的流时不出画面也不回统计。
using System.Text;
using System.Windows.Media.Imaging;

namespace BY;

/// <summary>
/// 播放器回报的消息类型
/// </summary>
public enum VVideoCode
{
    FirstFrame = 0,
    ScreenStatus = 1,
}

/// <summary>
/// WebRTC 视频播放器
/// </summary>
public class VVideo
{
    /// <summary>
    /// 每出一帧画面
    /// </summary>
    public event Action<WriteableBitmap>? Rendered;

    /// <summary>
    /// 收到云机消息（首帧、屏幕方向等）
    /// </summary>
    public event Action<VVideoCode, string>? CodeReceived;

    /// <summary>
    /// 是否已连上视频流
    /// </summary>
    public bool IsConnected { get; private set; }

    /// <summary>
    /// 播放器日志（连接上报时带上，可清空）
    /// </summary>
    public StringBuilder? LogMessage { get; set; }

    public bool Uniform { get; private set; }

    public int Rotation { get; private set; }

    public bool PauseSendControl { get; private set; }

    public bool Microphone { get; private set; }

    public bool Camera { get; private set; }

    /// <summary>
    /// 拉取统计：只在已连接时有
    /// </summary>
    public void GetStats()
    {
        Log(IsConnected ? "stats" : "stats: not connected");
    }

    public void SetScale(bool uniform)
    {
        Uniform = uniform;
    }

    public void SetVideoRotation(int rotation, string caller)
    {
        Rotation = rotation;
        Log($"rotation {rotation} by {caller}");
    }

    public void SubscribeVirtualMicrophoneCamera(bool microphone, bool camera, string deviceId)
    {
        (Microphone, Camera) = (microphone, camera);
    }

    /// <summary>
    /// 暂停（true）或恢复向云机发送控制
    /// </summary>
    public void SetPauseSendControl(bool pause)
    {
        PauseSendControl = pause;
    }

    private void Log(string line)
    {
        (LogMessage ??= new StringBuilder()).AppendLine(line);
    }
}
