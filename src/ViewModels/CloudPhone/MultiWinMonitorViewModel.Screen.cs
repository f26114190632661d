/*
 * Runs sync operation for the multi-window monitor. While sync is on, a background loop opens one
 * WebSocket per session link and broadcasts queued master commands to all of them as "fd"
 * messages. It also replays queued PaaS commands on each selected PaaS device's media client and
 * retries lost links every two seconds. The static Commands and PaasCommands queues are the
 * hand-off between callers and the loop. When sync is switched off or a newer session replaces
 * this one, the loop closes every socket and stops the session on the server. The file also
 * computes card sizes and maps window names to phones.
 */
using System.Collections.Concurrent;
using Serilog;
using WatsonWebsocket;
using ZalveLix.Business;
using ZalveLix.Foundation.Enums;
using ZalveLix.Foundation.External;
using ZalveLix.Models;

namespace ZalveLix.ViewModels.CloudPhone;

public partial class MultiWinMonitorViewModel
{
    /// <summary>
    /// 同步连接断开后的最多重连次数
    /// </summary>
    private const int MaxReconnectCount = 5;

    /// <summary>
    /// 当前同步操作的主控媒体窗口
    /// </summary>
    public static VMediaChannelViewModel? CurrentMaster => Self?.MainMediaSyncVM;

    /// <summary>
    /// 同步操作中向指定窗口的云机发送指令（如 DisableTouch）
    /// </summary>
    public static void AddSyncPaasCommand(string viewName, string command)
    {
        // Does nothing unless sync operation is on and the window name maps to a listed phone; the
        // command is queued as JSON for the loop to broadcast.
        if (Self is not { SyncOperateSelected: true } self || self.FindItemByWindowName(viewName) is not { } item)
        {
            return;
        }
        Commands.Enqueue(new { cmd = command, userCardId = item.Phone.userCardId }.ToJson());
    }

    /// <summary>
    /// 指定窗口的云机在多开窗中标记为被控（非主控）
    /// </summary>
    public static void ChangeMultiWinCheckStatusOff(string viewName)
    {
        // The current master monitor is never demoted, and a phone whose monitor was never created
        // is skipped.
        if (Self is not { } self || self.FindItemByWindowName(viewName)?.MonitorIfCreated is not { } monitor
            || monitor == self.MainMonitorSyncVM)
        {
            return;
        }
        monitor.SetMaster(false);
    }

    private PhoneItemViewModel? FindItemByWindowName(string viewName)
    {
        // Finds the cloud phone ID of the open window with that name; with no match,
        // FirstOrDefault returns a default pair whose key is 0, which is then looked up like any
        // other ID.
        var id = V.OpenedWindows.FirstOrDefault(x => x.Value?.Name == viewName).Key;
        return phoneItemMap != null && phoneItemMap.TryGetValue(id, out var item) ? item : null;
    }

    /// <summary>
    /// 同步操作：0 按钮开启/关闭，1 关闭
    /// </summary>
    public void SyncOperate(int mode)
    {
        btnSyncOp_Click(mode);
    }

    /// <summary>
    /// 按显示大小和横竖屏计算卡片尺寸：宽、高、字号、按钮高、按钮大小、名称宽
    /// </summary>
    private (double width, double height, int fontSize, double bHeight, double bSize, double diskNameWidth) GetItemViewSize(string mode)
    {
        // Unrecognised modes, including the default "60%", fall through to a width of 160.
        var (width, fontSize, bHeight, bSize) = mode switch
        {
            "200%" => (360d, 16, 36d, 48d),
            "100%" => (240d, 14, 30d, 40d),
            "80%" => (200d, 13, 28d, 36d),
            "40%" => (130d, 11, 24d, 28d),
            "20%" => (100d, 10, 22d, 24d),
            _ => (160d, 12, 26d, 32d),
        };
        // Assumes a 16:9 screen. Example "100%": width 240 gives a length of about 426.67, so
        // portrait yields 240 × 456.67 (adding the 30 button row) and a name width of 200.
        var screenLength = width * 16 / 9;
        // Landscape swaps the axes: the 16:9 length becomes the width, the short side plus the
        // button row becomes the height, and the name width is the length minus the button size.
        return screenDirection == VScreenDirection.Vertical
            ? (width, screenLength + bHeight, fontSize, bHeight, bSize, width - bSize)
            : (screenLength, width + bHeight, fontSize, bHeight, bSize, screenLength - bSize);
    }

    /// <summary>
    /// 刷新设备总数和即将到期、维护、故障数量
    /// </summary>
    private void GetPhoneStatusCount()
    {
        // The total comes from the unfiltered list; the expiring, maintenance and fault counts are
        // refreshed by LoadExpiredCount.
        PhoneCount = RawVMList.Count;
        LoadExpiredCount();
    }

    /// <summary>
    /// 按一个关键字搜索名称或资源ID
    /// </summary>
    private PhoneItemViewModel[] SearchPhone(string search)
    {
        return SearchPhone([search.Trim()]);
    }

    /// <summary>
    /// 同步操作期间：连接会话的各个链接，把主控的指令转发给被控设备，结束后停止会话
    /// </summary>
    private async Task LoopSendWsCommandAsync(MultiControlModel controlModel)
    {
        // Storing the model and a fresh state map marks this call as the current session, and
        // clearing both queues drops commands left from an earlier session.
        multiControlModel = controlModel;
        var states = new ConcurrentDictionary<string, ConnectionState>();
        newConnectionStates = states;
        Commands.Clear();
        PaasCommands.Clear();
        try
        {
            await StartAllConnectionsAsync(controlModel.links ?? [], states);
            var nextReconnect = DateTime.Now.AddSeconds(2);
            // Stops when sync is switched off or another call has stored a different session
            // model.
            while (SyncOperateSelected && ReferenceEquals(multiControlModel, controlModel))
            {
                while (Commands.TryDequeue(out var command))
                {
                    // Each queued JSON command is wrapped as {"type":"fd","data":…} and sent to
                    // every connected link.
                    await SendWsCommand(states, "{\"type\":\"fd\",\"data\":" + command + "}");
                }
                while (PaasCommands.TryDequeue(out var paasCommand))
                {
                    SendPaasCommand(paasCommand);
                }
                // Every two seconds, links that are neither connecting nor connected and have
                // fewer than 5 failed attempts are retried; the retry is not awaited, so
                // forwarding keeps its 20 ms pace.
                if (DateTime.Now >= nextReconnect)
                {
                    nextReconnect = DateTime.Now.AddSeconds(2);
                    var lost = states.Values
                        .Where(x => !x.IsConnecting && x.Client?.Connected != true && x.RetryCount < MaxReconnectCount)
                        .Select(x => x.Link).ToList();
                    if (lost.Count > 0)
                    {
                        _ = StartAllConnectionsAsync(lost, states);
                    }
                }
                // The 20 ms poll interval bounds how long a queued command waits before it is
                // sent.
                await Task.Delay(20);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, nameof(LoopSendWsCommandAsync));
        }
        finally
        {
            // Teardown disposes every socket and marks each link disconnected, whatever ended the
            // loop.
            foreach (var state in states.Values)
            {
                state.Client?.Dispose();
                state.Client = null;
                state.IsConnected = false;
            }
            states.Clear();
            // Clears the shared model only if no newer session has replaced it, so a newer loop
            // keeps running.
            if (ReferenceEquals(multiControlModel, controlModel))
            {
                multiControlModel = null!;
            }
            // The server-side stop runs on every exit path, including after an exception.
            var result = await VLogic.MultiControlStop(controlModel.sessionId);
            Log.Information("MultiControlStop {sessionid} {msg}", controlModel.sessionId, result?.msg ?? "");
        }
    }

    private static async Task SendWsCommand(ConcurrentDictionary<string, ConnectionState> states, string message)
    {
        foreach (var state in states.Values)
        {
            if (state.Client is { Connected: true } client)
            {
                // Stores each link's send result; sends go out one link at a time.
                state.IsConnected = await client.SendAsync(message);
            }
        }
    }

    /// <summary>
    /// PaaS 被控设备执行主控指令：1 按键，2 触控，3 粘贴文本，4 打开原生输入法，5 关闭原生输入法
    /// </summary>
    private void SendPaasCommand((int op, int keyCode, string text, int action, int x, int y, int w, int h, int id) command)
    {
        foreach (var item in PhoneSelectedList.Values)
        {
            // Skips the master itself and any device that is not PaaS.
            if (item == MainMonitorSyncVM || !item.PhoneVM.Phone.IsPaaS)
            {
                continue;
            }
            // Prefers the item's own media client and falls back to the shared PaaS registry keyed
            // by userCardId; with neither, or with an op outside 1–5, nothing is sent for that
            // device.
            var client = item.MediaStreamClient
                ?? PaaSMediaStream.Clients.GetValueOrDefault(item.PhoneVM.Phone.userCardId);
            switch (command.op)
            {
                case 1:
                    client?.SendKeyGroupControl(command.keyCode);
                    break;
                case 2:
                    client?.SendMultiTouchGroupControl(command.action, command.x, command.y, command.w, command.h, command.id);
                    break;
                case 3:
                    client?.SendToClipboardAndExecutePaste(command.text);
                    break;
                case 4:
                    client?.OpenNativeInputMethodGroupControl();
                    break;
                case 5:
                    client?.CloseNativeInputMethodGroupControl();
                    break;
            }
        }
    }

    /// <summary>
    /// 连接同步会话的链接（已连接或正在连接的跳过）
    /// </summary>
    private Task StartAllConnectionsAsync(IEnumerable<string> links, ConcurrentDictionary<string, ConnectionState> states)
    {
        // GetOrAdd reuses the existing state per link, so RetryCount carries across reconnect
        // rounds.
        return Task.WhenAll(links.Select(link => ConnectAsync(states.GetOrAdd(link, x => new ConnectionState { Link = x }))));
    }

    private static async Task ConnectAsync(ConnectionState state)
    {
        // Prevents overlapping attempts on one link, for example a reconnect round arriving while
        // the first connect is still in progress.
        if (state.IsConnecting || state.Client?.Connected == true)
        {
            return;
        }
        state.IsConnecting = true;
        try
        {
            // Any previous client for the link is disposed before it is replaced.
            state.Client?.Dispose();
            var client = new WatsonWsClient(new Uri(state.Link), Guid.Empty)
            {
                EnableStatistics = false
            };
            // Connects without a proxy and with a 2 s keep-alive interval.
            client.ConfigureOptions(options =>
            {
                options.Proxy = null;
                options.KeepAliveInterval = TimeSpan.FromSeconds(2);
            });
            state.Client = client;
            await client.StartAsync();
            state.IsConnected = client.Connected;
            // Success resets the retry count and a failed start adds one; at 5 failures the loop
            // stops retrying that link.
            state.RetryCount = state.IsConnected ? 0 : state.RetryCount + 1;
            if (!state.IsConnected)
            {
                Log.Error("同步操作 WebSocket连接失败：{0}", state.Link);
            }
        }
        catch (Exception ex)
        {
            state.RetryCount++;
            Log.Error(ex, "同步操作 WebSocket连接异常：{0}", state.Link);
        }
        finally
        {
            // Cleared on every path so a later round can retry the link.
            state.IsConnecting = false;
        }
    }
}
