using System.Net;
using System.Net.Sockets;
using ZalveLix.Foundation.External;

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
}
