/*
 * Sends GET requests and JSON POST requests through one shared client and returns the response
 * body as text. Every request goes through SendAsync, which sets the optional authorization header
 * and logs failures. SendAsync turns non-success status codes, connection errors, timeouts and
 * cancellation into null instead of exceptions. GetAsync<T> adds JSON parsing on top, so a failed
 * request and an unparsable body both give default.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Serilog;

namespace ZalveLix;

/// <summary>
/// HTTP 请求（服务不可达或返回错误码时得到 null）
/// </summary>
public static class Http
{
    /// <summary>
    /// One client is shared so that connections are reused. The 15-second limit applies to each
    /// request, and a timeout surfaces as TaskCanceledException, which SendAsync catches.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static Task<string?> GetAsync(string url, AuthenticationHeaderValue? authorization = null, CancellationToken token = default) =>
        SendAsync(new HttpRequestMessage(HttpMethod.Get, url), authorization, token);

    public static async Task<T?> GetAsync<T>(string url, AuthenticationHeaderValue? authorization = null, CancellationToken token = default) =>
        (await GetAsync(url, authorization, token)).Json<T>();

    /// <summary>
    /// POST JSON
    /// </summary>
    public static Task<string?> PostAsync(string url, string json, AuthenticationHeaderValue? authorization = null, CancellationToken token = default) =>
        SendAsync(new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(json, Encoding.UTF8, "application/json") }, authorization, token);

    private static async Task<string?> SendAsync(HttpRequestMessage request, AuthenticationHeaderValue? authorization, CancellationToken token)
    {
        // The request message is disposed here along with its content, so each call needs a fresh
        // message.
        using (request)
        {
            request.Headers.Authorization = authorization;
            try
            {
                using var response = await Client.SendAsync(request, token);
                if (!response.IsSuccessStatusCode)
                {
                    Log.Error("Http {0} {1} -> {2}", request.Method, request.RequestUri, (int)response.StatusCode);
                    return null;
                }
                return await response.Content.ReadAsStringAsync(token);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                Log.Error(e, "Http {0} {1}", request.Method, request.RequestUri);
                return null;
            }
        }
    }
}
