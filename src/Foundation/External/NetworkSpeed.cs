/*
 * Races reachability probes across several endpoints under one shared timeout and returns the
 * first that succeeds. Blank and duplicate endpoints are dropped, and every remaining probe starts
 * at once. Results are awaited in completion order: a failed probe is discarded and the next one
 * awaited, and the first success cancels the rest.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ZalveLix.Foundation.External;

/// <summary>
/// 网络测速：从多个地址中挑最快的
/// </summary>
public static class NetworkSpeed
{
    /// <summary>
    /// 测速结果：最先连通的地址
    /// </summary>
    public sealed record Connection(string Endpoint);

    /// <summary>
    /// 同时探测各地址（带端口的连 TCP，不带端口的 ping），返回 timeoutMs 内最先连通的；都不通返回 null
    /// </summary>
    public static async Task<Connection?> GetFastestConnectionAsync(IEnumerable<string> endpoints, int timeoutMs)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        var probes = endpoints.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct()
            .Select(x => ProbeAsync(x, timeoutMs, cts.Token)).ToList();
        while (probes.Count > 0)
        {
            var done = await Task.WhenAny(probes);
            probes.Remove(done);
            if (await done is { } fastest)
            {
                cts.Cancel();
                return fastest;
            }
        }
        return null;
    }

    private static async Task<Connection?> ProbeAsync(string endpoint, int timeoutMs, CancellationToken token)
    {
        try
        {
            var uri = new Uri(endpoint.Contains("://") ? endpoint : "tcp://" + endpoint);
            if (uri.Port > 0)
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(uri.IdnHost, uri.Port, token);
            }
            else
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(uri.IdnHost, TimeSpan.FromMilliseconds(timeoutMs), cancellationToken: token);
                if (reply.Status != IPStatus.Success)
                {
                    return null;
                }
            }
            return new Connection(endpoint);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
