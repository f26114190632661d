/*
 * Keeps a shared set of monitor-card view models, and while it is non-empty one background loop
 * fetches each card's preview image over HTTP every second. Each image is decoded with SkiaSharp
 * and rendered on the UI dispatcher. Cards are skipped while a fetch or render is still in
 * progress, while unloaded, or while the phone is waiting. Unmounted cards, unbuildable URLs, HTTP
 * errors and decode failures all feed Remount, a per-card watchdog that waits and then refreshes
 * with growing back-off.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Windows;
using Serilog;
using SkiaSharp;
using ZalveLix.Foundation;

namespace ZalveLix.ViewModels.CloudPhone;

/// <summary>
/// HTTP 预览图轮询：可视区内的非 PaaS 卡片每秒取一次 getPic 预览图并渲染；
/// 取不到图（未挂载、链接拼不出、请求失败）时按退避重新挂载
/// </summary>
public static class HttpImage
{
    /// <summary>
    /// 轮询间隔
    /// </summary>
    private const int IntervalMs = 1000;

    /// <summary>
    /// 取不到图多久后重新挂载，之后按次数翻倍，最长一分钟
    /// </summary>
    private const long RemountDelayMs = 15_000;

    private const long RemountDelayMaxMs = 60_000;

    /// <summary>
    /// Used as a concurrent set; the byte value means nothing. Membership is checked again before
    /// rendering, so a card removed mid-fetch is not drawn.
    /// </summary>
    private static readonly ConcurrentDictionary<MachineMonitorItemViewModel, byte> items = new();

    private static readonly HttpClient client = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// 1 while a loop task is running, 0 otherwise; it is swapped atomically so at most one loop
    /// runs.
    /// </summary>
    private static int looping;

    /// <summary>
    /// 加入轮询集
    /// </summary>
    public static void AddHttp(MachineMonitorItemViewModel vm)
    {
        items[vm] = 0;
        // Only the caller that flips the flag from 0 to 1 starts a loop; later adds just join the
        // running set.
        if (Interlocked.Exchange(ref looping, 1) == 0)
            _ = Task.Run(LoopAsync);
    }

    /// <summary>
    /// 移出轮询集
    /// </summary>
    public static void RemoveHttp(MachineMonitorItemViewModel vm)
    {
        items.TryRemove(vm, out _);
    }

    /// <summary>
    /// 清空轮询集（离开云手机页面时）
    /// </summary>
    public static void RemoveHttps()
    {
        items.Clear();
    }

    private static async Task LoopAsync()
    {
        try
        {
            // The loop ends once the set is empty, for example after RemoveHttps.
            while (!items.IsEmpty)
            {
                // All cards in a round are fetched concurrently, and the round waits for every
                // fetch and render before the pause, so one slow card (up to the 5 s client
                // timeout) delays the next round for all cards.
                await Task.WhenAll(items.Keys.Select(FetchAsync));
                await Task.Delay(IntervalMs);
            }
        }
        catch (Exception e)
        {
            Log.Error(e, "HttpImage.LoopAsync");
        }
        finally
        {
            // Clearing the flag and then rechecking covers an AddHttp that ran after the emptiness
            // check but still saw the flag set; whichever side wins the exchange starts the next
            // loop.
            Volatile.Write(ref looping, 0);
            if (!items.IsEmpty && Interlocked.Exchange(ref looping, 1) == 0)
                _ = Task.Run(LoopAsync);
        }
    }

    private static async Task FetchAsync(MachineMonitorItemViewModel vm)
    {
        // 上一张还在取或还没画完：跳过这一轮
        if (vm.IsGettingScreenPic || vm.IsRendering || !vm.IsLoaded || vm.PhoneVM.IsWaiting) return;
        var name = vm.PhoneVM.DiskName;
        // Any non-zero mount state skips the fetch, but only state 1 feeds the watchdog.
        if (vm.MountState != 0)
        {
            if (vm.MountState == 1) Remount(vm, "未挂载(MountState=1)");
            return;
        }

        // 每次重拼链接：ticket 带时间戳
        if (!vm.GetPreviewImageArgs())
        {
            Remount(vm, "预览链接拼不出");
            return;
        }

        // Set before the first await so overlapping rounds skip this card; the finally block
        // clears it on every path.
        vm.IsGettingScreenPic = true;
        SKBitmap? bitmap = null;
        try
        {
            using var response = await client.GetAsync(vm.ImageUrl);
            if (!response.IsSuccessStatusCode)
            {
                Failed(vm, $"HTTP {(int)response.StatusCode}");
                return;
            }

            var bytes = await response.Content.ReadAsByteArrayAsync();
            // DecodeBounds reads only the header, so data that is not an image is rejected before
            // a full decode.
            var info = SKBitmap.DecodeBounds(bytes);
            if (info.Width <= 0 || info.Height <= 0)
            {
                Failed(vm, "图片解码失败");
                return;
            }

            // Decoded as unpremultiplied BGRA so RenderFromSkBitmap always receives the same pixel
            // layout.
            bitmap = SKBitmap.Decode(bytes, info.WithColorType(SKColorType.Bgra8888).WithAlphaType(SKAlphaType.Unpremul));
            if (bitmap == null)
            {
                Failed(vm, "图片解码失败");
                return;
            }

            // A successful fetch disarms the watchdog, so the next failure starts a fresh 15 s
            // wait.
            vm.LastFetchOkTick = Environment.TickCount64;
            vm.NextRemountTick = 0;
            vm.IsConnected = true;
            PreviewDiag.Change(vm.Id, "fetch", "取图", name, "成功");

            var dispatcher = Application.Current?.Dispatcher;
            // Skips rendering if there is no application dispatcher, the card was unloaded, or the
            // card left the set during the fetch.
            if (dispatcher == null || !vm.IsLoaded || !items.ContainsKey(vm)) return;
            vm.IsRendering = true;
            var image = bitmap;
            await dispatcher.InvokeAsync(() =>
            {
                vm.ImageWidth = image.Width;
                vm.ImageHeight = image.Height;
                // 1 for portrait or square, 0 for landscape; for example, 720×1280 gives 1.
                vm.ImageOrientation = image.Width <= image.Height ? 1 : 0;
                vm.RenderFromSkBitmap(image);
            });
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Failed(vm, e.Message);
        }
        catch (Exception e)
        {
            // Unexpected errors are logged but leave the watchdog and connection state untouched.
            Log.Error(e, "HttpImage.FetchAsync {0}", name);
        }
        finally
        {
            // The bitmap is disposed as soon as the awaited dispatcher call returns, so
            // RenderFromSkBitmap must finish with it inside that callback.
            bitmap?.Dispose();
            vm.IsGettingScreenPic = false;
        }
    }

    private static void Failed(MachineMonitorItemViewModel vm, string reason)
    {
        vm.IsConnected = false;
        PreviewDiag.Change(vm.Id, "fetch", "取图", vm.PhoneVM.DiskName, "失败:" + reason);
        Remount(vm, reason);
    }

    /// <summary>
    /// 看门狗：取不到图时先等 RemountDelayMs，再强制刷新（重新挂载），之后按次数退避
    /// </summary>
    private static void Remount(MachineMonitorItemViewModel vm, string reason)
    {
        var now = Environment.TickCount64;
        // The first failure only arms the timer: a failure at t=0 makes a remount due at t=15 s.
        if (vm.NextRemountTick == 0)
        {
            vm.NextRemountTick = now + RemountDelayMs;
            return;
        }

        // Failures before the due time are ignored.
        if (now < vm.NextRemountTick) return;

        vm.RemountAttempts++;
        // The delay is 15 s shifted left by the attempt count (capped at 4), then capped at 60 s:
        // attempt 1 waits 30 s, attempt 2 and later wait 60 s.
        vm.NextRemountTick = now + Math.Min(RemountDelayMs << Math.Min(vm.RemountAttempts, 4), RemountDelayMaxMs);
        PreviewDiag.Info("看门狗", vm.PhoneVM.DiskName, $"取不到图({reason}) → 第{vm.RemountAttempts}次重新挂载");
        // The refresh runs on the UI dispatcher and is not awaited, so the fetch path returns at
        // once.
        Application.Current?.Dispatcher.InvokeAsync(async () => await vm.Refresh(true));
    }
}
