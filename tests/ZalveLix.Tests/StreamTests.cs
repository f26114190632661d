using System.Net;
using System.Net.Sockets;
using PaaSSdk;
using ZalveLix.Foundation.External;
using ZalveLix.Models;
using static ZalveLix.Models.PaasConnectInfoModel;

namespace ZalveLix.Tests;

public class StreamTests
{
    private static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static TcpListener Listen()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return listener;
    }

    [Fact]
    public async Task FastestConnectionIsTheOpenPortOrNone()
    {
        var open = Listen();
        try
        {
            var port = ((IPEndPoint)open.LocalEndpoint).Port;
            var closed = $"127.0.0.1:{ClosedPort()}";

            var fastest = await NetworkSpeed.GetFastestConnectionAsync([closed, $"127.0.0.1:{port}"], 1000);
            Assert.Equal($"127.0.0.1:{port}", fastest?.Endpoint);

            Assert.Null(await NetworkSpeed.GetFastestConnectionAsync([closed, ""], 1000));
        }
        finally
        {
            open.Stop();
        }
    }

    private static CloudPhoneModel PaaSPhone(string instanceId, params int[] forwardPorts) => new()
    {
        id = 1,
        paasConnectInfo = new PaasConnectInfoModel
        {
            instanceInfo = new PaasInstanceInfo
            {
                forwardServer = forwardPorts.Select(x => new PaasForwardServer { publicIp = $"127.0.0.1:{x}" }).ToList(),
            },
            vclustersPaasStreamToken = new PaasStreamToken
            {
                instanceId = instanceId,
                ip = "127.0.0.1",
                token = "stream",
                signalInfo = new PaasSignalInfo { signalTcp = "127.0.0.1:1" },
            },
            vclustersPaasControlToken = new PaasControlToken { token = "control" },
        },
    };

    [Fact]
    public async Task PaaSStreamConnectsThroughTheReachableForwardServer()
    {
        ApiUri.Base = $"http://127.0.0.1:{ClosedPort()}/";
        var open = Listen();
        var stream = new PaaSMediaStream();
        try
        {
            var instanceId = Guid.NewGuid().ToString("N");
            var device = ClientManager.Device(instanceId);
            var phone = PaaSPhone(instanceId, ClosedPort(), ((IPEndPoint)open.LocalEndpoint).Port);

            // 连接信息不全：不设置，Start 返回 -2 且状态为失败
            var control = phone.paasConnectInfo!.vclustersPaasControlToken;
            phone.paasConnectInfo.vclustersPaasControlToken = null;
            await stream.SetWebRtcInfo(phone);
            Assert.Equal(-2, stream.Start(0));
            Assert.Equal(PaaSMediaStreamState.Failed, stream.State);

            phone.paasConnectInfo.vclustersPaasControlToken = control;
            await stream.SetWebRtcInfo(phone);

            var states = new List<PaaSMediaStreamState>();
            var connected = new TaskCompletionSource();
            var stats = new TaskCompletionSource<WebRtcParams>();
            stream.ConnectStatus = x =>
            {
                lock (states) states.Add(x);
                if (x != PaaSMediaStreamState.Connecting) connected.TrySetResult();
            };
            stream.StreamStatus = x => stats.TrySetResult(x);

            // 未连接时指令不下发
            stream.Home();
            stream.GetStreamStatus();

            Assert.Equal(0, stream.Start(0));
            await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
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
}
