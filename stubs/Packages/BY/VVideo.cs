// 替身：厂商 WebRTC 视频播放器（命名空间 BY，本处取不到），只含 VMediaChannelViewModel 用到的成员。
// 它是渲染器：经云机的 WebSocket 信令通道连接，连上即报竖屏、出一帧空白画面（按旋转出横竖）并报首帧；
// 按键、粘贴文本、码率作为消息发往云机；统计为一次消息往返的延迟；对端断开或连不上报 Disconnected。
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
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
    private const int FrameWidth = 180, FrameHeight = 320;

    private readonly SemaphoreSlim sending = new(1, 1);
    private ClientWebSocket? socket;
    private CancellationTokenSource? cts;

    /// <summary>
    /// 每出一帧画面
    /// </summary>
    public event Action<WriteableBitmap>? Rendered;

    /// <summary>
    /// 收到云机消息（首帧、屏幕方向等）
    /// </summary>
    public event Action<VVideoCode, string>? CodeReceived;

    /// <summary>
    /// 连接断开或连不上（主动 Stop 不报）
    /// </summary>
    public event Action? Disconnected;

    /// <summary>
    /// 统计：往返延迟（毫秒）、画面宽、高、帧率
    /// </summary>
    public event Action<int, int, int, double>? StatsReceived;

    /// <summary>
    /// 是否已连上视频流
    /// </summary>
    public bool IsConnected { get; private set; }

    /// <summary>
    /// 播放器日志（连接上报时带上，可清空）
    /// </summary>
    public StringBuilder? LogMessage { get; set; }

    public int Rotation { get; private set; }

    /// <summary>
    /// 码率（kbps，0 为默认）
    /// </summary>
    public int Bitrate { get; private set; }

    /// <summary>
    /// 连接信令通道，结果经事件回报
    /// </summary>
    public void Start(Uri signal)
    {
        Stop();
        var ws = new ClientWebSocket();
        var c = new CancellationTokenSource();
        (socket, cts) = (ws, c);
        Log($"connect {signal.GetLeftPart(UriPartial.Path)}");
        _ = Task.Run(() => RunAsync(ws, c, signal));
    }

    private async Task RunAsync(ClientWebSocket ws, CancellationTokenSource c, Uri signal)
    {
        try
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(c.Token))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                await ws.ConnectAsync(signal, timeout.Token);
            }
            IsConnected = true;
            Log("connected");
            CodeReceived?.Invoke(VVideoCode.ScreenStatus, "0");
            Render();
            CodeReceived?.Invoke(VVideoCode.FirstFrame, "");

            var buffer = new byte[8192];
            while (true)
            {
                var text = new StringBuilder();
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(buffer, c.Token);
                    text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                } while (!r.EndOfMessage);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }
                OnMessage(text.ToString());
            }
        }
        catch (Exception e)
        {
            Log(e.Message);
        }
        if (socket != ws)
        {
            return; // 已主动停止
        }
        IsConnected = false;
        Disconnected?.Invoke();
    }

    /// <summary>
    /// 云机消息：统计往返、屏幕方向
    /// </summary>
    private void OnMessage(string text)
    {
        try
        {
            var json = JsonDocument.Parse(text).RootElement;
            switch (json.GetProperty("type").GetString())
            {
                case "stats":
                    var ms = Stopwatch.GetElapsedTime(json.GetProperty("t").GetInt64()).TotalMilliseconds;
                    var turned = Rotation % 180 != 0;
                    StatsReceived?.Invoke((int)ms, turned ? FrameHeight : FrameWidth, turned ? FrameWidth : FrameHeight, 30);
                    break;
                case "screen":
                    CodeReceived?.Invoke(VVideoCode.ScreenStatus, json.GetProperty("status").ToString());
                    break;
            }
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            Log("message: " + e.Message);
        }
    }

    /// <summary>
    /// 主动断开（不报 Disconnected）
    /// </summary>
    public void Stop()
    {
        var (ws, c) = (socket, cts);
        (socket, cts) = (null, null);
        IsConnected = false;
        c?.Cancel();
        ws?.Dispose();
    }

    /// <summary>
    /// 拉取统计：只在已连接时有
    /// </summary>
    public void GetStats()
    {
        Log(IsConnected ? "stats" : "stats: not connected");
        Send(new { type = "stats", t = Stopwatch.GetTimestamp() });
    }

    /// <summary>
    /// 画面缩放方式：替身只出空白帧，无事可做
    /// </summary>
    public void SetScale(bool uniform)
    {
    }

    public void SetVideoRotation(int rotation, string caller)
    {
        var changed = Rotation != rotation;
        Rotation = rotation;
        Log($"rotation {rotation} by {caller}");
        if (changed && IsConnected)
        {
            Render();
        }
    }

    /// <summary>
    /// 虚拟麦克风、摄像头：替身没有这些设备，无事可做
    /// </summary>
    public void SubscribeVirtualMicrophoneCamera(bool microphone, bool camera, string deviceId)
    {
    }

    /// <summary>
    /// 暂停（true）或恢复从画面向云机转发触控：替身不从画面转发触控，无事可停
    /// </summary>
    public void SetPauseSendControl(bool pause)
    {
    }

    /// <summary>
    /// 设置码率
    /// </summary>
    public void SetBitrate(int kbps)
    {
        Bitrate = kbps;
        Send(new { type = "bitrate", kbps });
    }

    /// <summary>
    /// 向云机发送按键（Android 键值）
    /// </summary>
    public void SendKey(int keyCode)
    {
        Send(new { type = "key", keyCode });
    }

    /// <summary>
    /// 把文本粘贴到云机
    /// </summary>
    public void SendText(string text)
    {
        Send(new { type = "paste", text });
    }

    private void Send(object message)
    {
        var ws = socket;
        if (!IsConnected || ws == null)
        {
            return;
        }
        var data = JsonSerializer.SerializeToUtf8Bytes(message);
        _ = Task.Run(async () =>
        {
            await sending.WaitAsync();
            try
            {
                await ws.SendAsync(data, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException or InvalidOperationException)
            {
                Log("send: " + e.Message);
            }
            finally
            {
                sending.Release();
            }
        });
    }

    /// <summary>
    /// 出一帧空白画面（横屏旋转时宽高互换）
    /// </summary>
    private void Render()
    {
        var turned = Rotation % 180 != 0;
        int w = turned ? FrameHeight : FrameWidth, h = turned ? FrameWidth : FrameHeight;
        var pixels = new byte[w * h * 4];
        for (int i = 0; i < pixels.Length; i += 4)
        {
            var y = i / 4 / w;
            pixels[i] = (byte)(60 + y * 120 / h);
            pixels[i + 1] = 40;
            pixels[i + 2] = 40;
        }
        var frame = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
        frame.WritePixels(new Int32Rect(0, 0, w, h), pixels, w * 4, 0);
        frame.Freeze();
        Rendered?.Invoke(frame);
    }

    private void Log(string line)
    {
        (LogMessage ??= new StringBuilder()).AppendLine(line);
    }
}
