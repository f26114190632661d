using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using PaaSSdk;
using WatsonWebsocket;
using ZalveLix.Business;
using ZalveLix.Foundation.External;
using ZalveLix.Models;
using ZalveLix.Stubs.CloudServer;
using static ZalveLix.Models.PaasConnectInfoModel;

namespace ZalveLix.Tests;

/// <summary>
/// 串流层：PaaSMediaStream 经 SDK 替身，NetworkSpeed，WatsonWsClient 连服务替身的业务通道
/// </summary>
public class StreamTests : IAsyncLifetime
{
    private WebApplication server = null!;

    public async Task InitializeAsync() => (server, ApiUri.Base) = await CloudServer.StartAsync();

    public async Task DisposeAsync() => await server.DisposeAsync();

    private static int ClosedPort()
    {
        var listener = Listen();
        var port = Port(listener);
        listener.Stop();
        return port;
    }

    private static TcpListener Listen()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return listener;
    }

    private static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    [Fact]
    public async Task FastestConnectionIsTheOpenPortOrNone()
    {
        var open = Listen();
        try
        {
            var closed = $"127.0.0.1:{ClosedPort()}";
            var fastest = await NetworkSpeed.GetFastestConnectionAsync([closed, $"127.0.0.1:{Port(open)}"], 1000);
            Assert.Equal($"127.0.0.1:{Port(open)}", fastest?.Endpoint);

            Assert.Null(await NetworkSpeed.GetFastestConnectionAsync([closed, ""], 1000));
        }
        finally
        {
            open.Stop();
        }
    }

    [Fact]
    public async Task PaaSStreamConnectsThroughTheReachableForwardServer()
    {
        var phone = (await VLogic.GetRbd2(1002))!.As()!;
        var instanceId = phone.paasConnectInfo!.vclustersPaasStreamToken!.instanceId!;
        var device = ClientManager.Device(instanceId);
        var open = Listen();
        var stream = new PaaSMediaStream();
        try
        {
            phone.paasConnectInfo.instanceInfo!.forwardServer =
                [new PaasForwardServer { publicIp = $"127.0.0.1:{ClosedPort()}" }, new PaasForwardServer { publicIp = $"127.0.0.1:{Port(open)}" }];

            // 连接信息不全：不设置，Start 返回 -2 且状态为失败
            var control = phone.paasConnectInfo.vclustersPaasControlToken;
            phone.paasConnectInfo.vclustersPaasControlToken = null;
            await stream.SetWebRtcInfo(phone);
            Assert.Equal(-2, stream.Start(0));
            Assert.Equal(PaaSMediaStreamState.Failed, stream.State);

            phone.paasConnectInfo.vclustersPaasControlToken = control;
            await stream.SetWebRtcInfo(phone);

            var states = new List<PaaSMediaStreamState>();
            var settled = new TaskCompletionSource();
            var stats = new TaskCompletionSource<WebRtcParams>();
            stream.ConnectStatus = x =>
            {
                lock (states) states.Add(x);
                if (x != PaaSMediaStreamState.Connecting) settled.TrySetResult();
            };
            stream.StreamStatus = x => stats.TrySetResult(x);

            // 未连接时指令不下发
            stream.Home();
            stream.GetStreamStatus();

            // 控制服务器取的是连得上的转发服务器，否则连不上而失败
            Assert.Equal(0, stream.Start(0));
            await settled.Task.WaitAsync(TimeSpan.FromSeconds(10));
            lock (states) Assert.Equal([PaaSMediaStreamState.Connecting, PaaSMediaStreamState.Connected], states);
            Assert.False(stats.Task.IsCompleted);
            lock (device) Assert.Empty(device.Input);

            stream.Home();
            stream.GetStreamStatus();
            var status = await stats.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal((720, 1280, 30d), (status.FrameWidth, status.FrameHeight, status.FramesPerSecond));
            lock (device) Assert.Equal(["key 3"], device.Input);

            stream.Stop();
            Assert.Equal(PaaSMediaStreamState.Disposed, stream.State);
        }
        finally
        {
            stream.Dispose();
            open.Stop();
        }
    }

    [Fact]
    public async Task PaaSPhoneListsTheAppsTheServicePushedToIt()
    {
        Assert.True((await VLogic.CardPushFile([1], [1002]))!.IsSuccess);
        using var stream = new PaaSMediaStream();
        await stream.SetWebRtcInfo((await VLogic.GetRbd2(1002))!.As()!);
        var apps = new TaskCompletionSource<List<AppPackageModel>>();
        stream.CloudPhoneAppInfoListResult = x => apps.TrySetResult(x);

        stream.GetAllAppList();
        var app = Assert.Single(await apps.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(("com.zl.notes", "笔记"), (app.PackageName2, app.Label));
    }

    [Fact]
    public async Task WatsonClientTalksToTheBusinessChannel()
    {
        var phone = (await VLogic.GetRbd2(1001))!.As()!;
        using var client = new WatsonWsClient(new Uri($"ws://{phone.internetHttp}/businessChannel?cardIp={phone.localIp}&token={phone.cardToken}&type=business"));
        var reply = new TaskCompletionSource<MessageReceivedEventArgs>();
        client.MessageReceived += (_, e) => reply.TrySetResult(e);
        client.ConfigureOptions(options => options.KeepAliveInterval = TimeSpan.FromSeconds(2));

        await client.StartAsync();
        Assert.True(client.Connected);
        Assert.True(await client.SendAsync("""{"taskId":"t1","type":"huntAppList"}"""));

        var e = await reply.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(WebSocketMessageType.Text, e.MessageType);
        var apps = Encoding.UTF8.GetString(e.Data).As<List<AppPackageModel>>("data")!;
        Assert.Equal("com.zl.browser", Assert.Single(apps).PackageName);

        client.Stop();
        Assert.False(client.Connected);
        Assert.False(await client.SendAsync("{}"));

        using var refused = new WatsonWsClient(new Uri($"ws://{phone.internetHttp}/businessChannel?cardIp={phone.localIp}&token=wrong"));
        await refused.StartAsync();
        Assert.False(refused.Connected);
    }
}
