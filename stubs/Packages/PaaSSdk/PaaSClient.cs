// 替身：厂商云手机串流 SDK（PaaSSdk）的 PaaSClient，只含本项目重写的回调和调用的方法。
// 它是渲染器与设备：开始串流时以 TCP 连信令服务器和控制服务器（控制服务器地址不带端口时只连信令服务器），
// 都连上即报已连接和首帧，连不上报失败；不解码也不画视频。截图、预览回所要尺寸的空白图；按键、文字、剪贴板记入 ClientManager 里云机实例收到的输入；
// 应用列表与应用启停、卸载经控制服务器（替身服务的 /paasControl）作用于服务替身里的同一台云机。
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace PaaSSdk;

/// <summary>
/// 云手机串流客户端
/// </summary>
public class PaaSClient : IDisposable
{
    /// <summary>
    /// 一次串流会话
    /// </summary>
    private sealed class Session
    {
        public required CloudPhoneDevice Device { get; init; }
        public readonly CancellationTokenSource Cts = new();
        public bool Connected;
        public int Width, Height, Fps;
        public long LatencyMs;
    }

    private readonly object gate = new();
    private Session? session;
    private readonly Dictionary<string, CancellationTokenSource> previews = new();
    private bool disposed;

    public PaaSClient()
    {
        ClientManager.Clients.TryAdd(this, 0);
    }

    #region 回调

    public virtual void OnPreviewStarted(string instanceId, int code, string message) { }
    public virtual void OnPreviewStopped(string instanceId, int code, string message) { }
    public virtual void OnAppMessageReceived(string instanceId, int code, string message, string appMessage) { }
    public virtual void OnClipboardChanged(string instanceId, string content) { }
    public virtual void OnTopicSubscribed(string instanceId, int code, string message) { }
    public virtual void OnAppMessageTransmitted(string instanceId, int code, string message) { }
    public virtual void OnGetAllAppListResponse(string instanceId, int code, string message, string appList) { }
    public virtual void OnScreenshotTaken(string instanceId, int code, string message, string imageData) { }
    public virtual void OnMouseChanged(int type, int x, int y, int width, int height, int hScroll, int vScroll) { }
    public virtual void OnTimeoutOccurred(string instanceId, int code, string message) { }
    public virtual void OnConnectionStatusChanged(CloudPhoneConnectState status, string message) { }
    public virtual void OnStreamStats(int videoWidth, int videoHeight, float frameRate, int bitrate, int packetLoss, int latency, int jitter) { }
    public virtual void OnShakeCompleted(string instanceId, int code, string message) { }
    public virtual void OnFileTransferProgress(long taskId, string filePath, int code, int progress, byte isUpload) { }
    public virtual void OnFrameResolutionChanged(int width, int height) { }
    public virtual void OnResolutionReceived(string instanceId, int code, string message, int width, int height) { }
    public virtual void OnFirstFrameRendered() { }
    public virtual void OnAuthResult(int result, string msg) { }
    public virtual void OnRealKeyboardStatus(int action) { }
    public virtual void OnRealKeyboardWindowShow(float height) { }
    public virtual void OnRealKeyboardWindowHidden() { }
    public virtual unsafe void OnPreviewResponse(string instanceId, int code, string message, byte* imageData, int imageSize) { }
    public virtual void OnCameraNotify(bool enable, int width, int height, int fps) { }
    public virtual void OnServerMsgNotice(string data) { }
    public virtual void OnCustomMessage(string pusher, string userData) { }
    public virtual void OnGetSystemRootResponse(string instanceId, int code, string message, int root) { }
    public virtual void OnGpsVariationChange(string instanceId, int code, string longitude, string latitude) { }

    #endregion

    #region 串流

    /// <summary>
    /// 开始串流：异步连接信令服务器（及带端口的控制服务器），结果经 OnConnectionStatusChanged 回报。返回 0 表示已发起。
    /// </summary>
    public int StartStream(string signalServer, IceAddressInfo ice, string instanceId, StreamFormat format,
        int width, int height, int fps, int videoQuality, int audio, int microphone, int camera,
        string videoToken, nint hwnd, string controlServer, string internalIp, string controlToken)
    {
        if (string.IsNullOrWhiteSpace(instanceId) || string.IsNullOrWhiteSpace(controlServer) || width <= 0 || height <= 0 || fps <= 0)
        {
            return -2;
        }
        var endpoints = new List<(string host, int port)>();
        if (!TryEndpoint(signalServer, out var host, out var port))
        {
            return -2;
        }
        endpoints.Add((host, port));
        if (TryEndpoint(controlServer, out host, out port))
        {
            endpoints.Add((host, port));
        }

        var s = new Session { Device = ClientManager.Device(instanceId), Width = width, Height = height, Fps = fps };
        lock (gate)
        {
            if (disposed)
            {
                return -1;
            }
            if (session != null)
            {
                return -4; // 已在串流
            }
            session = s;
        }

        _ = Task.Run(() => ConnectAsync(s, endpoints));
        return 0;
    }

    private async Task ConnectAsync(Session s, List<(string host, int port)> endpoints)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(s.Cts.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(3));
            foreach (var (host, port) in endpoints)
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(host, port, timeout.Token);
            }
        }
        catch (Exception ex)
        {
            if (Detach(s))
            {
                OnConnectionStatusChanged(CloudPhoneConnectState.kConnectionFailed, ex.Message);
            }
            return;
        }

        lock (gate)
        {
            if (session != s)
            {
                return;
            }
            s.Connected = true;
            s.LatencyMs = watch.ElapsedMilliseconds / endpoints.Count;
        }
        OnConnectionStatusChanged(CloudPhoneConnectState.kConnectionConnected, "");
        OnFirstFrameRendered();
    }

    /// <summary>
    /// 结束会话；它仍是当前会话时返回 true
    /// </summary>
    private bool Detach(Session s)
    {
        lock (gate)
        {
            if (session != s)
            {
                return false;
            }
            session = null;
        }
        s.Cts.Cancel();
        return true;
    }

    /// <summary>
    /// 已连接的会话，未连接为 null
    /// </summary>
    private Session? Live()
    {
        lock (gate)
        {
            return session is { Connected: true } ? session : null;
        }
    }

    /// <summary>
    /// 主动断开串流（不回调）
    /// </summary>
    public void DisconnectStream()
    {
        Session? s;
        lock (gate)
        {
            s = session;
        }
        if (s != null)
        {
            Detach(s);
        }
    }

    public void SendKey(int keyCode)
    {
        Input(Live(), $"key {keyCode}");
    }

    public void SendKeyCode(int keyCode, int action, int meta)
    {
        Input(Live(), $"key {keyCode} {action}");
    }

    public void GetStats()
    {
        if (Live() is { } s)
        {
            Fire(() => OnStreamStats(s.Width, s.Height, s.Fps, 0, 0, (int)s.LatencyMs, 0));
        }
    }

    /// <summary>
    /// 画面缩放方式：替身不画视频，无事可做
    /// </summary>
    public void SetScale(bool uniform)
    {
    }

    public void SetScreenOrientation(int orientation)
    {
        if (Live() is { } s)
        {
            var turned = orientation % 180 != 0;
            Fire(() => OnFrameResolutionChanged(turned ? s.Height : s.Width, turned ? s.Width : s.Height));
        }
    }

    public void SetCardSize(int width, int height, int density)
    {
        if (Live() is { } s && width > 0 && height > 0)
        {
            lock (s.Device)
            {
                (s.Device.Width, s.Device.Height) = (width, height);
            }
        }
    }

    public void SetVideoSize(int width, int height, int fps)
    {
        if (Live() is { } s && width > 0 && height > 0 && fps > 0)
        {
            (s.Width, s.Height, s.Fps) = (width, height, fps);
            Fire(() => OnFrameResolutionChanged(width, height));
        }
    }

    public void SwitchKeyboardPassthrough(int value)
    {
        Input(Live(), $"passthrough {value}");
    }

    public void SendKeyboardPassthroughValue(string text)
    {
        Input(Live(), $"text {text}");
    }

    /// <summary>
    /// 虚拟麦克风、摄像头：替身没有这些设备，无事可做
    /// </summary>
    public void SubscribeVirtualMicrophoneCamera(bool microphone, bool camera, string deviceId)
    {
    }

    #endregion

    #region 按实例下发的控制

    public void SendKeyGroupControl(string instanceId, string controlServer, string internalIp, string controlToken, int keyCode)
    {
        Input(ClientManager.Device(instanceId), $"key {keyCode}");
    }

    public void SendMultiTouchGroupControl(string instanceId, string controlServer, string internalIp, string controlToken,
        int action, int x, int y, int width, int height, int id)
    {
        Input(ClientManager.Device(instanceId), $"touch {action} {x} {y} {id}");
    }

    public void SwitchKeyboardPassthrough(string instanceId, string controlServer, string internalIp, string controlToken, int value)
    {
        Input(ClientManager.Device(instanceId), $"passthrough {value}");
    }

    public void SendToClipboardAndExecutePaste(string instanceId, string controlServer, string internalIp, string controlToken, string text)
    {
        Input(ClientManager.Device(instanceId), $"paste {text}");
    }

    public void ClipBoard(string instanceId, string controlServer, string internalIp, string controlToken, string text, int type)
    {
        Input(ClientManager.Device(instanceId), $"clipboard {text}");
    }

    public void SendText(string instanceId, string controlServer, string internalIp, string controlToken, string text, int type)
    {
        Input(ClientManager.Device(instanceId), $"text {text}");
    }

    public void Shake(string instanceId, string controlServer, string internalIp, string controlToken, int level)
    {
        Input(ClientManager.Device(instanceId), $"shake {level}");
        Fire(() => OnShakeCompleted(instanceId, 0, ""));
    }

    public void Blow(string instanceId, string controlServer, string internalIp, string controlToken, int level)
    {
        Input(ClientManager.Device(instanceId), $"blow {level}");
    }

    public void GetResolution(string instanceId, string controlServer, string internalIp, string controlToken)
    {
        var device = ClientManager.Device(instanceId);
        int width, height;
        lock (device)
        {
            (width, height) = (device.Width, device.Height);
        }
        Fire(() => OnResolutionReceived(instanceId, 0, "", width, height));
    }

    public void GetAllAppList(string instanceId, string controlServer, string internalIp, string controlToken)
    {
        Fire(() =>
        {
            if (Control(controlServer, instanceId, 0) is not { } data)
            {
                OnGetAllAppListResponse(instanceId, -1, "control server unreachable", "");
                return;
            }
            var apps = data.GetProperty("apps").EnumerateArray()
                .Select(x => new { packageName2 = x.GetProperty("packageName").GetString(), label = x.GetProperty("appName").GetString() });
            OnGetAllAppListResponse(instanceId, 0, "", JsonSerializer.Serialize(apps));
        });
    }

    public bool StartApp(string instanceId, string controlServer, string internalIp, string controlToken, string packageName, int timeout)
    {
        return Control(controlServer, instanceId, 1, packageName) != null;
    }

    public bool StopApp(string instanceId, string controlServer, string internalIp, string controlToken, string packageName, int timeout)
    {
        return Control(controlServer, instanceId, 2, packageName) != null;
    }

    public bool UninstallApp(string instanceId, string controlServer, string internalIp, string controlToken, string packageName, int timeout)
    {
        return Control(controlServer, instanceId, 3, packageName) != null;
    }

    /// <summary>
    /// 依次把应用切到前台（未安装的返回 false）
    /// </summary>
    public bool DisplayApp(string instanceId, string controlServer, string internalIp, string controlToken, List<string> packageNames, int timeout)
    {
        return packageNames.Count > 0 && packageNames.All(x => Control(controlServer, instanceId, 1, x) != null);
    }

    public bool SubscribeTopicMessageTransmission(string instanceId, string controlServer, string internalIp, string controlToken)
    {
        return Subscribe(instanceId);
    }

    public bool SubscribeTopicClipboardTransmission(string instanceId, string controlServer, string internalIp, string controlToken)
    {
        return Subscribe(instanceId);
    }

    public bool AppMessageTransmission(string instanceId, string controlServer, string internalIp, string controlToken, string packageName, string message)
    {
        if (Control(controlServer, instanceId, 0)?.GetProperty("openedApp").GetString() != packageName)
        {
            return false;
        }
        Fire(() => OnAppMessageTransmitted(instanceId, 0, ""));
        return true;
    }

    private bool Subscribe(string instanceId)
    {
        Fire(() => OnTopicSubscribed(instanceId, 0, ""));
        return true;
    }

    #endregion

    #region 截图、文件与预览

    /// <summary>
    /// 截屏：在云机上存一张屏幕大小的图，回调给出它在云机上的路径
    /// </summary>
    public void ScreenShot(string instanceId, string controlServer, string internalIp, string controlToken, int quality)
    {
        var device = ClientManager.Device(instanceId);
        var path = $"/sdcard/DCIM/Screenshots/{instanceId}_{DateTime.Now:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}.png";
        lock (device)
        {
            device.Files[path] = BlankImage.Png(device.Width, device.Height);
        }
        Fire(() => OnScreenshotTaken(instanceId, 0, "", path));
    }

    /// <summary>
    /// 把云机上的文件下载到本地目录，结果经 OnFileTransferProgress 回报
    /// </summary>
    public void DownloadFileEx(long taskId, string remotePath, string localDir, string internalIp, string controlServer, string controlToken, string localName)
    {
        Fire(() =>
        {
            var data = ClientManager.FindFile(remotePath);
            if (data == null)
            {
                OnFileTransferProgress(taskId, remotePath, 404, 0, 0);
                return;
            }
            var local = Path.Combine(localDir.TrimEnd('\\', '/'), localName);
            try
            {
                File.WriteAllBytes(local, data);
            }
            catch (Exception)
            {
                OnFileTransferProgress(taskId, local, -1, 0, 0);
                return;
            }
            OnFileTransferProgress(taskId, local, 0, 100, 0);
        });
    }

    /// <summary>
    /// 开始预览：回报已开始，然后每隔 interval 秒（至少 1 秒）回一张 width×height 的画面，直到停止
    /// </summary>
    public void PreviewImageStart(string instanceId, string controlServer, string internalIp, string controlToken, int width, int height, int quality, int interval)
    {
        if (width <= 0 || height <= 0)
        {
            Fire(() => OnPreviewStarted(instanceId, -1, "invalid size"));
            return;
        }

        var cts = new CancellationTokenSource();
        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            if (previews.ContainsKey(instanceId))
            {
                cts = null;
            }
            else
            {
                previews[instanceId] = cts;
            }
        }
        if (cts == null)
        {
            Fire(() => OnPreviewStarted(instanceId, 0, ""));
            return;
        }

        _ = Task.Run(async () =>
        {
            OnPreviewStarted(instanceId, 0, "");
            var image = BlankImage.Png(width, height);
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    Frame(instanceId, image);
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(interval, 1)), cts.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    private unsafe void Frame(string instanceId, byte[] image)
    {
        fixed (byte* p = image)
        {
            OnPreviewResponse(instanceId, 0, "", p, image.Length);
        }
    }

    public void PreviewImageStop(string instanceId, string controlServer, string internalIp, string controlToken)
    {
        CancellationTokenSource? cts;
        lock (gate)
        {
            previews.Remove(instanceId, out cts);
        }
        cts?.Cancel();
        Fire(() => OnPreviewStopped(instanceId, cts == null ? -1 : 0, cts == null ? "preview not started" : ""));
    }

    #endregion

    /// <summary>
    /// 断开串流、停止全部预览并释放
    /// </summary>
    public void Dispose()
    {
        DisconnectStream();
        List<CancellationTokenSource> running;
        lock (gate)
        {
            disposed = true;
            running = previews.Values.ToList();
            previews.Clear();
        }
        running.ForEach(x => x.Cancel());
        ClientManager.Clients.TryRemove(this, out _);
        GC.SuppressFinalize(this);
    }

    private static void Input(Session? s, string input)
    {
        if (s != null)
        {
            Input(s.Device, input);
        }
    }

    private static void Input(CloudPhoneDevice device, string input)
    {
        lock (device)
        {
            device.Input.Add(input);
        }
    }

    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// 经控制服务器对云机实例做应用操作（0 取列表、1 启动、2 停止、3 卸载）：成功回应答的 data，失败或连不上为 null
    /// </summary>
    private static JsonElement? Control(string controlServer, string instanceId, int operationType, string packageName = "")
    {
        if (!TryEndpoint(controlServer, out var host, out var port))
        {
            return null;
        }
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"http://{host}:{port}/paasControl")
            {
                Content = new StringContent(JsonSerializer.Serialize(new { instanceId, packageName, operationType }), Encoding.UTF8, "application/json"),
            };
            using var response = http.Send(request);
            using var json = JsonDocument.Parse(response.Content.ReadAsStream());
            return json.RootElement.GetProperty("status").GetInt32() == 0 ? json.RootElement.GetProperty("data").Clone() : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// 在 SDK 的工作线程上回调
    /// </summary>
    private static void Fire(Action callback) => Task.Run(callback);

    private static bool TryEndpoint(string address, out string host, out int port)
    {
        (host, port) = ("", 0);
        if (string.IsNullOrWhiteSpace(address) ||
            !Uri.TryCreate(address.Contains("://") ? address : "tcp://" + address, UriKind.Absolute, out var uri) ||
            uri.Port <= 0)
        {
            return false;
        }
        (host, port) = (uri.IdnHost, uri.Port);
        return true;
    }
}
