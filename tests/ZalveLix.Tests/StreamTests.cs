using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using PaaSSdk;
using ZalveLix.Business;
using ZalveLix.Foundation.External;
using ZalveLix.Models;
using ZalveLix.Stubs.CloudServer;
using static ZalveLix.Models.PaasConnectInfoModel;

namespace ZalveLix.Tests;

/// <summary>
/// 串流层：PaaSMediaStream 经 SDK 替身连服务替身
/// </summary>
public class StreamTests : IAsyncLifetime
{
    private WebApplication server = null!;

    public async Task InitializeAsync() => (server, ApiUri.Base) = await CloudServer.StartAsync();

    public async Task DisposeAsync() => await server.DisposeAsync();

    /// <summary>
    /// Binds a free port and releases it, giving a port where nothing listens, so connecting there
    /// is refused.
    /// </summary>
    private static int ClosedPort()
    {
        var listener = Listen();
        var port = Port(listener);
        listener.Stop();
        return port;
    }

    private static TcpListener Listen()
    {
        // Port 0 lets the system pick a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return listener;
    }

    private static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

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
            // The closed port comes first, so Start must pass over it to reach the listening one.
            phone.paasConnectInfo.instanceInfo!.forwardServer =
                [new PaasForwardServer { publicIp = $"127.0.0.1:{ClosedPort()}" }, new PaasForwardServer { publicIp = $"127.0.0.1:{Port(open)}" }];

            // 连接信息不全：不设置，Start 返回 -2 且状态为失败
            var control = phone.paasConnectInfo.vclustersPaasControlToken;
            phone.paasConnectInfo.vclustersPaasControlToken = null;
            await stream.SetWebRtcInfo(phone);
            Assert.Equal(-2, stream.Start(0));
            Assert.Equal(PaaSMediaStreamState.Failed, stream.State);

            // Restored, then handed over again, since the earlier SetWebRtcInfo saw the info
            // without the control token.
            phone.paasConnectInfo.vclustersPaasControlToken = control;
            await stream.SetWebRtcInfo(phone);

            var states = new List<PaaSMediaStreamState>();
            var settled = new TaskCompletionSource();
            var stats = new TaskCompletionSource<WebRtcParams>();
            // The callback may run off the test thread, hence the lock; settled completes at the
            // first state other than Connecting.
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
            // The Home sent before Start never reached the device.
            lock (device) Assert.Empty(device.Input);

            stream.Home();
            stream.GetStreamStatus();
            // The status reply reads 720 by 1280 at 30 frames per second.
            var status = await stats.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal((720, 1280, 30d), (status.FrameWidth, status.FrameHeight, status.FramesPerSecond));
            // Only the Home sent after connecting arrives, as "key 3".
            lock (device) Assert.Equal(["key 3"], device.Input);

            stream.Stop();
            Assert.Equal(PaaSMediaStreamState.Disposed, stream.State);
        }
        finally
        {
            // Dispose runs even when an assertion fails, and the listener is released with it.
            stream.Dispose();
            open.Stop();
        }
    }

    [Fact]
    public async Task PaaSPhoneListsTheAppsTheServicePushedToIt()
    {
        // File 1 is pushed to 1002 first; the app list then holds exactly one app, "com.zl.notes"
        // labelled "笔记".
        Assert.True((await VLogic.CardPushFile([1], [1002]))!.IsSuccess);
        using var stream = new PaaSMediaStream();
        await stream.SetWebRtcInfo((await VLogic.GetRbd2(1002))!.As()!);
        var apps = new TaskCompletionSource<List<AppPackageModel>>();
        stream.CloudPhoneAppInfoListResult = x => apps.TrySetResult(x);

        stream.GetAllAppList();
        var app = Assert.Single(await apps.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(("com.zl.notes", "笔记"), (app.PackageName2, app.Label));
    }
}
