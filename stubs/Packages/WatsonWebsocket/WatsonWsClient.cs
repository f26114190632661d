// 替身：WatsonWebsocket 包的 WatsonWsClient（本处不提供该包），在 System.Net.WebSockets.ClientWebSocket 上实现项目用到的成员。
using System.Net.WebSockets;
using System.Text;

namespace WatsonWebsocket;

/// <summary>
/// WebSocket 客户端
/// </summary>
public class WatsonWsClient : IDisposable
{
    private readonly Uri uri;
    private readonly ClientWebSocket socket = new();
    private readonly SemaphoreSlim sendLock = new(1, 1);
    private readonly CancellationTokenSource cts = new();

    public WatsonWsClient(Uri uri)
    {
        this.uri = uri;
    }

    public WatsonWsClient(Uri uri, Guid guid) : this(uri)
    {
        socket.Options.SetRequestHeader("x-guid", guid.ToString());
    }

    /// <summary>
    /// 收到一条完整消息
    /// </summary>
    public event EventHandler<MessageReceivedEventArgs>? MessageReceived;

    /// <summary>
    /// 是否统计收发（本实现不统计）
    /// </summary>
    public bool EnableStatistics { get; set; } = true;

    public bool Connected => socket.State == WebSocketState.Open;

    /// <summary>
    /// 在连接前设置 ClientWebSocket 的选项
    /// </summary>
    public void ConfigureOptions(Action<ClientWebSocketOptions> options) => options(socket.Options);

    /// <summary>
    /// 连接服务器并开始接收；连不上时不抛出，Connected 为 false
    /// </summary>
    public async Task StartAsync()
    {
        try
        {
            await socket.ConnectAsync(uri, cts.Token);
        }
        catch (Exception)
        {
            return;
        }
        _ = Task.Run(ReceiveAsync);
    }

    private async Task ReceiveAsync()
    {
        var buffer = new byte[8192];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, cts.Token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                MessageReceived?.Invoke(this, new MessageReceivedEventArgs(uri.Authority,
                    new ArraySegment<byte>(message.ToArray()), result.MessageType));
            }
        }
        catch (Exception)
        {
            // 连接已断开或已释放
        }
    }

    /// <summary>
    /// 发送文本消息，成功返回 true
    /// </summary>
    public async Task<bool> SendAsync(string data, WebSocketMessageType msgType = WebSocketMessageType.Text, CancellationToken token = default)
    {
        if (!Connected)
        {
            return false;
        }
        try
        {
            await sendLock.WaitAsync(token);
            try
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(data), msgType, true, token);
                return true;
            }
            finally
            {
                sendLock.Release();
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// 关闭连接
    /// </summary>
    public void Stop()
    {
        try
        {
            if (socket.State == WebSocketState.Open)
            {
                socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000);
            }
        }
        catch (Exception)
        {
        }
        cts.Cancel();
    }

    public void Dispose()
    {
        Stop();
        socket.Dispose();
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// 收到的消息
/// </summary>
public class MessageReceivedEventArgs(string ipPort, ArraySegment<byte> data, WebSocketMessageType messageType) : EventArgs
{
    public string IpPort { get; } = ipPort;

    public ArraySegment<byte> Data { get; } = data;

    public WebSocketMessageType MessageType { get; } = messageType;
}
