// 替身：云手机服务（客户端经 VLogic 访问的厂商后端）。
// 以 seed.json 初始化的内存状态应答 VLogic 调用的每个接口，做接口名所说的事，并承载它发出链接的 WebSocket 通道（业务通道、群控）。
// 它不是服务的重建：这里没有计费，也没有任何地方判定已付款。
// 它也替代上传所去的文件服务器（ZALVELIX_FILE_SERVER 指向它：/file/upload）。
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc;

namespace ZalveLix.Stubs.CloudServer;

public static class CloudServer
{
    /// <summary>建替身；没有 --urls 时监听 http://127.0.0.1:5180</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(CloudServer).Assembly.GetName().Name,
        });
        if (builder.Configuration["urls"] == null) builder.WebHost.UseUrls("http://127.0.0.1:5180");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.UseWebSockets();
        Map(app, State.Load());
        return app;
    }

    /// <summary>在 127.0.0.1 的空闲端口上启动替身，返回它与它的基地址</summary>
    public static async Task<(WebApplication App, string Address)> StartAsync()
    {
        var app = Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return (app, address.TrimEnd('/') + "/");
    }

    static IResult Ok(object? data = null, string msg = "成功") => Results.Json(new { status = 0, msg, data });

    static IResult Fail(int status, string msg, object? data = null) => Results.Json(new { status, msg, data });

    /// <summary>对一台云机启动(1)、停止(2)、卸载(3)应用；未安装返回 false</summary>
    static bool AppOperate(Phone p, string packageName, int operationType)
    {
        if (p.apps.FirstOrDefault(a => a.packageName == packageName) is not { } installed) return false;
        if (operationType == 1) p.openedApp = packageName;
        else if (p.openedApp == packageName) p.openedApp = null;
        if (operationType == 3) p.apps.Remove(installed);
        return true;
    }

    /// <summary>设备正常运行时才接受批量操作</summary>
    static bool Ready(Phone p) => p.resourceStatus == 0 && p.businessStatus == 0;

    static void Map(WebApplication app, State s)
    {
        // 全做或全不做：有选中的设备不能做时，应答 10001 并带上它们的 ID（字符串）
        IResult Batch(IEnumerable<long> ids, Func<Phone, bool> can, Func<Phone, long> failId, Func<List<Phone>, IResult> work)
        {
            lock (s)
            {
                var phones = ids.Select(s.Find).ToList();
                if (phones.Count == 0 || phones.Any(p => p == null)) return Fail(1, "云机不存在");
                var failed = phones.Where(p => !can(p!)).Select(p => failId(p!).ToString()).ToList();
                return failed.Count > 0 ? Fail(10001, "部分设备暂不支持该操作", failed) : work(phones!);
            }
        }

        // 重启、恢复出厂、同步数据的更换在 operationSeconds 秒后结束
        void Later(Phone p, int busy)
        {
            p.businessStatus = busy;
            _ = Task.Delay(TimeSpan.FromSeconds(s.operationSeconds)).ContinueWith(_ =>
            {
                lock (s) if (p.businessStatus == busy) p.businessStatus = 0;
            });
        }

        IResult Page<T>(IEnumerable<T> items, int page, int limit)
        {
            var list = items.ToList();
            return Ok(new { list = list.Skip((Math.Max(page, 1) - 1) * Math.Max(limit, 1)).Take(Math.Max(limit, 1)), total = list.Count });
        }

        // ---- 云机 ----
        app.MapGet("/cloudPhone/list", () => { lock (s) return Ok(new { diskInfo = s.phones.Select(s.Out).ToList() }); });
        app.MapGet("/cloudPhone/commonUserCard", () => { lock (s) return Ok(s.phones.Where(p => p.authPhone == "0").Select(s.Out).ToList()); });
        app.MapGet("/cloudPhone/get", (long id) => { lock (s) return s.Find(id) is { } p ? Ok(s.Out(p)) : Fail(1, "云机不存在"); });
        app.MapGet("/cloudPhone/connect", (long id, HttpContext ctx) =>
        {
            lock (s)
            {
                if (s.Find(id) is not { } p) return Fail(1, "云机不存在");
                if (p.validTime <= 0) return Fail(1, $"云手机[{p.diskName}]已过期");
                if (p.userCardType == 1 && p.residueTime <= 0) return Fail(1, $"云手机[{p.diskName}]没有可用时长");
                if (p.resourceStatus != 0) return Fail(1, p.resourceStatus == 1 ? "设备维护中" : "设备故障");
                if (p.businessStatus is 8 or 9) return Fail(1, p.businessStatus == 8 ? "设备重启中" : "设备恢复出厂中");
                return Ok(s.Connect(p, ctx.Request.Host.Value!));
            }
        });
        app.MapGet("/cloudPhone/statusCount", () =>
        {
            lock (s) return Ok(new
            {
                dueNumber = s.phones.Count(p => p.authPhone == "0" && p.userCardType != 1 && p.validTime <= 3 * 86400),
                maintenanceNumber = s.phones.Count(p => p.resourceStatus == 1),
                faultNumber = s.phones.Count(p => p.resourceStatus == 2),
            });
        });
        app.MapPost("/cloudPhone/rename", (List<NameBody> names) =>
        {
            lock (s)
            {
                if (names.Any(x => string.IsNullOrWhiteSpace(x.diskName) || x.diskName.Length > 12)) return Fail(1, "名称不能为空且不超过12个字符");
                if (names.Any(x => s.Find(x.id) == null)) return Fail(1, "云机不存在");
                names.ForEach(x => s.Find(x.id)!.diskName = x.diskName);
                return Ok(msg: "修改成功");
            }
        });
        app.MapPost("/cloudPhone/reboot", (IdsBody b) => Batch(b.ids, Ready, p => p.resourceId, list =>
        {
            list.ForEach(p => Later(p, 8));
            return Ok();
        }));
        app.MapPost("/cloudPhone/restoreFactory", (IdsBody b) => Batch(b.ids, Ready, p => p.resourceId, list =>
        {
            list.ForEach(p => { p.apps.Clear(); Later(p, 9); });
            return Ok();
        }));
        app.MapPost("/cloudPhone/changePhone", (IdBody b) => Batch([b.id], Ready, p => p.resourceId, list =>
        {
            list.ForEach(s.NewDevice);
            return Ok();
        }));
        app.MapGet("/cloudPhone/residueTime", (long userCardId) =>
        {
            lock (s) return s.Find(userCardId) is { } p ? Ok(p.userCardType == 1 ? p.residueTime : p.validTime) : Fail(1, "云机不存在");
        });
        app.MapGet("/cloudPhone/downlineTime", (long userCardId) =>
        {
            lock (s) return s.Find(userCardId) is { } p ? Ok(msg: $"{p.diskName} 已下线") : Fail(1, "云机不存在");
        });
        app.MapPost("/cloudPhone/webrtcNetworkAnalysis", (HttpContext ctx) =>
            Ok(new { outIpPort = $"{ctx.Connection.RemoteIpAddress}:{ctx.Connection.RemotePort}" }));
        app.MapPost("/cloudPhone/paasNetworkAnalysis", (HttpContext ctx) => Ok($"stun:{ctx.Request.Host.Value}"));
        app.MapPost("/cloudPhone/cardLinkLog", (JsonElement log) => Ok());
        app.MapPost("/cloudPhone/replace", (ReplaceBody b) =>
        {
            if (b.reason is < 1 or > 4) return Fail(1, "请选择更换原因");
            var product = s.changePackages.SelectMany(x => x.mealUpgradeProductVOList).FirstOrDefault(x => x.id == b.mealId);
            if (product == null) return Fail(1, "套餐不存在");
            // 故障设备可以更换，维护中或忙的不行
            return Batch(b.ids, p => p.resourceStatus != 1 && p.businessStatus is 0 or 12, p => p.resourceId, list =>
            {
                if (product.price > 0)
                    return Fail(2300, "需补差价", new { orderNo = $"CHG{DateTime.Now:yyyyMMddHHmmss}{list.Count}", amount = product.price * list.Count, currentCount = list.Count });
                foreach (var p in list)
                {
                    p.buyVipType = product.phoneType;
                    p.androidVersion = product.androidVersion;
                    s.NewDevice(p);
                    if (b.isSyncData == 1) Later(p, 11);
                }
                return Ok(new { currentCount = list.Count });
            });
        });

        // 更换失败（12）：2 重新迁移数据，11 以一台干净的设备交还云机
        app.MapPost("/cloudPhone/replaceRetry", (RetryBody b) =>
        {
            lock (s)
            {
                if (s.Find(b.userCardId) is not { } p) return Fail(1, "云机不存在");
                if (p.businessStatus != 12 || b.failOperationType is not (2 or 11)) return Fail(1, "设备当前状态不支持该操作");
                if (b.failOperationType == 2) Later(p, 11);
                else s.NewDevice(p);
                return Ok();
            }
        });
        // 仍在迁移数据的更换（11）就此停下：云机保留新设备
        app.MapPost("/cloudPhone/replaceCancel", (CardBody b) =>
        {
            lock (s)
            {
                if (s.Find(b.userCardId) is not { } p) return Fail(1, "云机不存在");
                if (p.businessStatus != 11) return Fail(1, "设备不在更换中");
                p.businessStatus = 0;
                return Ok();
            }
        });

        // ---- 分组 ----
        app.MapGet("/group/list", () => { lock (s) return Ok(s.groups); });
        app.MapPost("/group/add", (GroupBody b) =>
        {
            lock (s)
            {
                if (string.IsNullOrWhiteSpace(b.groupName) || s.groups.Any(g => g.groupName == b.groupName)) return Fail(1, "分组名称为空或已存在");
                var group = new Group { id = s.groups.Max(g => g.id) + 1, groupName = b.groupName };
                s.groups.Add(group);
                return Ok(group);
            }
        });
        app.MapPost("/group/rename", (GroupBody b) =>
        {
            lock (s)
            {
                if (string.IsNullOrWhiteSpace(b.groupName)) return Fail(1, "分组名称不能为空");
                if (s.groups.Any(g => g.id != b.id && g.groupName == b.groupName)) return Fail(1, "分组名称已存在");
                if (s.groups.FirstOrDefault(g => g.id == b.id) is not { } group) return Fail(1, "分组不存在");
                group.groupName = b.groupName;
                return Ok();
            }
        });
        app.MapPost("/group/move", (GroupBody b) =>
        {
            lock (s)
            {
                if (s.groups.All(g => g.id != b.groupId)) return Fail(1, "分组不存在");
                var phones = (b.ids ?? []).Select(s.Find).ToList();
                if (phones.Count == 0 || phones.Any(p => p == null)) return Fail(1, "云机不存在");
                phones.ForEach(p => p!.groupId = b.groupId);
                return Ok();
            }
        });
        app.MapPost("/group/delete", (GroupBody b) =>
        {
            lock (s)
            {
                if (b.id == s.groups[0].id) return Fail(1, "默认分组不能删除");
                if (s.groups.RemoveAll(g => g.id == b.id) == 0) return Fail(1, "分组不存在");
                s.phones.Where(p => p.groupId == b.id).ToList().ForEach(p => p.groupId = s.groups[0].id);
                return Ok();
            }
        });

        // ---- 应用与文件 ----
        app.MapPost("/app/batchOperate", (AppBody b) =>
        {
            if (b.operationType is < 1 or > 3 || string.IsNullOrWhiteSpace(b.packageName)) return Fail(1, "参数错误");
            return Batch(b.userCardIds, Ready, p => p.resourceId, list =>
            {
                list.ForEach(p => AppOperate(p, b.packageName, b.operationType));
                return Ok();
            });
        });
        // PaaS 云机的控制服务器（SDK 替身连它）：operationType 0 只取应用列表与前台应用，1-3 同上
        app.MapPost("/paasControl", (PaasBody b) =>
        {
            lock (s)
            {
                if (s.phones.FirstOrDefault(p => p.isPaas && p.instanceId == b.instanceId) is not { } p) return Fail(1, "实例不存在");
                if (b.operationType != 0 && !AppOperate(p, b.packageName ?? "", b.operationType)) return Fail(1, "应用未安装");
                return Ok(new { p.apps, p.openedApp });
            }
        });
        app.MapGet("/file/list", (int fileType, int page, int limit) =>
        {
            lock (s) return Page(s.files.Where(f => fileType == 0 || f.fileType == fileType), page, limit);
        });
        // 文件服务器（ZALVELIX_FILE_SERVER 指向这里）：上传的文件加入文件列表
        app.MapPost("/file/upload", [DisableRequestSizeLimit, RequestFormLimits(MultipartBodyLengthLimit = long.MaxValue)] async (HttpRequest req) =>
        {
            if (string.IsNullOrEmpty(req.Headers["AccessKey"])) return Results.Unauthorized();
            var file = req.HasFormContentType ? (await req.ReadFormAsync()).Files.GetFile("file") : null;
            if (file == null || file.Length == 0) return Fail(1, "文件为空");
            var suffix = Path.GetExtension(file.FileName).ToLowerInvariant();
            lock (s)
            {
                var name = Path.GetFileNameWithoutExtension(file.FileName);
                var item = new FileItem { id = s.files.Select(f => f.id).DefaultIfEmpty().Max() + 1, fileName = file.FileName, suffix = suffix, fileType = suffix == ".apk" ? 1 : 2 };
                if (item.fileType == 1)
                {
                    // 这里不解析 APK：文件名当作应用名和包名；推送时安装
                    (item.appName, item.packageName) = (name, "com.upload." + name.ToLowerInvariant().Replace(' ', '_'));
                }
                s.files.Add(item);
                return Ok(item);
            }
        });
        app.MapPost("/file/push", (PushBody b) =>
        {
            List<FileItem> files;
            lock (s) files = b.fileIds.Select(id => s.files.FirstOrDefault(f => f.id == id)).OfType<FileItem>().ToList();
            if (files.Count == 0 || files.Count != b.fileIds.Length) return Fail(1, "文件不存在");
            return Batch(b.userCardIds, Ready, p => p.resourceId, list =>
            {
                foreach (var p in list)
                foreach (var f in files)
                {
                    s.pushRecords.Add(new PushRecord { userCardId = p.id, userFileId = f.id, fileName = f.fileName, status = 1 });
                    if (f.packageName != null && p.apps.All(a => a.packageName != f.packageName))
                        p.apps.Add(new App { packageName = f.packageName, appName = f.appName ?? f.fileName });
                }
                return Ok();
            });
        });
        app.MapPost("/file/pushRecord", (PushQueryBody b) =>
        {
            lock (s) return Page(s.pushRecords.Where(r => b.fileIds is not { Length: > 0 } || b.fileIds.Contains(r.userFileId)).Reverse(), b.page, b.limit);
        });

        // ---- 转移 ----
        app.MapPost("/transfer/operate", (TransferBody b) =>
        {
            if (b.toPhone is not { Length: 11 } || !b.toPhone.All(char.IsDigit)) return Fail(1, "请输入正确的手机号");
            if (s.Decrypt(b.password) != s.secondaryPassword) return Fail(1, "二级密码错误");
            return Batch(b.ids, p => Ready(p) && p.authPhone == "0", p => p.resourceId, list =>
            {
                s.phones.RemoveAll(list.Contains);
                s.transfers.Add(new TransferRecord { toPhone = b.toPhone, count = list.Count, ctime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
                return Ok(msg: "转移成功");
            });
        });
        app.MapGet("/transfer/records", (int page, int limit) => { lock (s) return Page(Enumerable.Reverse(s.transfers), page, limit); });

        // ---- 套餐 ----
        app.MapGet("/meal/list", () => Ok(s.mealList));
        app.MapGet("/meal/batchSwitch", () => Ok(s.batchSwitch));
        app.MapPost("/meal/changePackageList", (CardIdsBody b) =>
        {
            lock (s)
            {
                if (b.userCardIds.Length == 0 || b.userCardIds.Any(id => s.Find(id) == null)) return Fail(1, "云机不存在");
                return Ok(s.changePackages);
            }
        });

        // ---- 群控 ----
        app.MapPost("/multiControl/start", (MultiBody b, HttpContext ctx) =>
        {
            var ids = b.userCardIds ?? [];
            if (ids.Length < 2 || !ids.Contains(b.masterId)) return Fail(1, "至少选择两台设备，且包含主控");
            // 调用方拿这些失败 ID 对照它发出的 ID
            return Batch(ids, Ready, p => p.id, list =>
            {
                var session = new Session { ids = [.. ids], masterId = b.masterId };
                s.sessions[session.id] = session;
                return Ok(s.SessionOut(session, ids, [], ctx.Request.Host.Value!));
            });
        });
        app.MapPost("/multiControl/stop", (MultiBody b) =>
        {
            lock (s) return b.sessionId != null && s.sessions.Remove(b.sessionId) ? Ok() : Fail(1, "会话不存在");
        });
        app.MapPost("/multiControl/add", (MultiBody b, HttpContext ctx) =>
        {
            lock (s)
            {
                if (b.sessionId == null || !s.sessions.TryGetValue(b.sessionId, out var session)) return Fail(1, "会话不存在");
                var ids = (b.userCardIds ?? []).Where(id => !session.ids.Contains(id)).ToList();
                var added = ids.Where(id => s.Find(id) is { } p && Ready(p)).ToList();
                session.ids.AddRange(added);
                return Ok(s.SessionOut(session, added, ids.Except(added).ToList(), ctx.Request.Host.Value!));
            }
        });
        app.MapPost("/multiControl/changeMaster", (MultiBody b) =>
        {
            lock (s)
            {
                if (b.sessionId == null || !s.sessions.TryGetValue(b.sessionId, out var session)) return Fail(1, "会话不存在");
                if (!session.ids.Contains(b.masterId)) return Fail(1, "主控不在会话中");
                session.masterId = b.masterId;
                return Ok();
            }
        });
        // 一条链接是一台设备的通道：设备把收到的每条消息当作自己的
        app.Map("/groupControl", async (HttpContext ctx, string sessionId) =>
        {
            lock (s) if (!s.sessions.ContainsKey(sessionId)) { ctx.Response.StatusCode = 404; return; }
            await Serve(ctx, (ws, text) => Task.CompletedTask);
        });

        // ---- 设备端：业务通道与预览图 ----
        app.Map("/businessChannel", async (HttpContext ctx, string cardIp, string token) =>
        {
            Phone? p;
            lock (s) p = s.phones.FirstOrDefault(x => x.localIp == cardIp && x.cardToken == token);
            if (p == null) { ctx.Response.StatusCode = 401; return; }
            await Serve(ctx, (ws, text) =>
            {
                var type = Read(text, "type");
                string reply;
                lock (s) reply = type == "huntAppList"
                    ? JsonSerializer.Serialize(new { type, taskId = Read(text, "taskId"), data = p.apps.Select(a => new { a.appName, a.packageName }) })
                    : text;
                return ws.SendAsync(Encoding.UTF8.GetBytes(reply), WebSocketMessageType.Text, true, ctx.RequestAborted);
            });
        });
        app.MapGet("/getPic", (string cardIp, string token) =>
        {
            Phone? p;
            lock (s) p = s.phones.FirstOrDefault(x => x.localIp == cardIp);
            return p?.sn != null && Ticket(p.sn, token)?.StartsWith(p.sn + "|") == true
                ? Results.Bytes(Bmp(90, 160, p.id), "image/bmp")
                : Results.StatusCode(401);
        });

        // ---- 系统 ----
        app.MapGet("/system/time", () => Ok(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
        app.MapGet("/system/agreement", (string agreementCoding) =>
            s.agreements.TryGetValue(agreementCoding, out var html) ? Ok(new { content = html }) : Fail(1, "协议不存在"));
    }

    static string? Read(string json, string key)
    {
        try { return JsonNode.Parse(json)?[key]?.ToString(); } catch (JsonException) { return null; }
    }

    /// <summary>接受 WebSocket，连接期间把每条文本消息交给 handle</summary>
    static async Task Serve(HttpContext ctx, Func<WebSocket, string, Task> handle)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var buffer = new byte[64 * 1024];
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var text = new StringBuilder();
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(buffer, ctx.RequestAborted);
                    text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                } while (!r.EndOfMessage);
                if (r.MessageType == WebSocketMessageType.Close) break;
                await handle(ws, text.ToString());
            }
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    }

    /// <summary>预览票据是 "sn|userCardId|time" 的 AES-ECB 密文，密钥为 sn 的后 16 个字符</summary>
    static string? Ticket(string sn, string ticket)
    {
        try
        {
            using var aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(sn[^16..]);
            var data = Convert.FromBase64String(ticket);
            return Encoding.UTF8.GetString(aes.DecryptEcb(data, PaddingMode.PKCS7));
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException) { return null; }
    }

    /// <summary>按设备着色的 24 位 BMP，作预览图</summary>
    static byte[] Bmp(int w, int h, long seed)
    {
        int row = (w * 3 + 3) & ~3, size = 54 + row * h;
        var b = new byte[size];
        void Put(int at, int v) => BitConverter.GetBytes(v).CopyTo(b, at);
        b[0] = (byte)'B'; b[1] = (byte)'M'; Put(2, size); Put(10, 54); Put(14, 40); Put(18, w); Put(22, h);
        b[26] = 1; b[28] = 24; Put(34, row * h);
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            int i = 54 + y * row + x * 3;
            b[i] = (byte)(seed * 37 % 256); b[i + 1] = (byte)(y * 255 / h); b[i + 2] = (byte)(x * 255 / w);
        }
        return b;
    }
}

// ---- 状态 ----

public class Phone
{
    public long id { get; set; }
    public long userCardId => id;
    public int opStatus => resourceStatus switch { 1 => 3, 2 => 4, _ => 0 };
    public long resourceId { get; set; }
    public string diskName { get; set; } = "";
    public int groupId { get; set; }
    public double validHours { get; set; }
    public string exceptTime { get; set; } = "";
    public string ctime { get; set; } = "";
    public int validTime => Math.Max(0, (int)(DateTime.Parse(exceptTime) - DateTime.Now).TotalSeconds);
    public int userCardType { get; set; }
    public long residueTime { get; set; }
    public int businessStatus { get; set; }
    public int resourceStatus { get; set; }
    public string maintenanceEndTime { get; set; } = "";
    public string authPhone { get; set; } = "0";
    public string phoneAuthStatus { get; set; } = "0";
    public string buyVipType { get; set; } = "";
    public string androidVersion { get; set; } = "";
    public bool isPaas { get; set; }
    public bool isWebrtc { get; set; }
    public List<App> apps { get; set; } = [];
    internal string? openedApp, localIp, cardToken, sn;
    /// <summary>PaaS 实例 ID：随设备（资源）而变</summary>
    internal string instanceId => $"ins-{resourceId}";
}

public class App
{
    public string appName { get; set; } = "";
    public string packageName { get; set; } = "";
}

public class Group
{
    public int id { get; set; }
    public string groupName { get; set; } = "";
}

public class FileItem
{
    public long id { get; set; }
    public string fileName { get; set; } = "";
    public string suffix { get; set; } = "";
    public int fileType { get; set; }
    public string? packageName { get; set; }
    public string? appName { get; set; }
}

public class PushRecord
{
    public long userCardId { get; set; }
    public long userFileId { get; set; }
    public string fileName { get; set; } = "";
    public int status { get; set; }
}

public class TransferRecord
{
    public string toPhone { get; set; } = "";
    public int count { get; set; }
    public string ctime { get; set; } = "";
}

public class ChangePackage
{
    public string phoneType { get; set; } = "";
    public string phoneTypeName { get; set; } = "";
    public List<Product> mealUpgradeProductVOList { get; set; } = [];

    public class Product
    {
        public long id { get; set; }
        public string phoneType { get; set; } = "";
        public string androidVersion { get; set; } = "";
        public int upgradeChangeMode { get; set; }
        public decimal price { get; set; }
    }
}

public class Session
{
    public string id { get; } = Guid.NewGuid().ToString("N");
    public List<long> ids { get; set; } = [];
    public long masterId { get; set; }
}

public record IdsBody(long[] ids);
public record IdBody(long id);
public record NameBody(long id, string diskName);
public record GroupBody(int id, string? groupName, int groupId, long[]? ids);
public record ReplaceBody(long[] ids, long mealId, int isSyncData, int reason);
public record RetryBody(long userCardId, int failOperationType);
public record CardBody(long userCardId);
public record AppBody(long[] userCardIds, string packageName, int operationType);
public record PushBody(long[] fileIds, long[] userCardIds);
public record PushQueryBody(long[]? fileIds, int page, int limit);
public record TransferBody(string toPhone, long[] ids, string password, int isClear);
public record CardIdsBody(long[] userCardIds);
public record PaasBody(string instanceId, string? packageName, int operationType);
public record MultiBody(long[]? userCardIds, long masterId, string? sessionId);

public class State
{
    public int operationSeconds { get; set; } = 20;
    public bool batchSwitch { get; set; }
    public List<Group> groups { get; set; } = [];
    public List<Phone> phones { get; set; } = [];
    public List<FileItem> files { get; set; } = [];
    public JsonElement mealList { get; set; }
    public List<ChangePackage> changePackages { get; set; } = [];
    public Dictionary<string, string> agreements { get; set; } = [];
    /// <summary>账号的二级密码；客户端用 rsaPrivateKey 对应的公钥（V.Rsa.cs）加密后发来</summary>
    public string secondaryPassword { get; set; } = "";
    public string rsaPrivateKey { get; set; } = "";
    internal readonly List<PushRecord> pushRecords = [];
    internal readonly List<TransferRecord> transfers = [];
    internal readonly Dictionary<string, Session> sessions = [];

    public static State Load()
    {
        using var stream = typeof(State).Assembly.GetManifestResourceStream("seed.json")!;
        var state = JsonSerializer.Deserialize<State>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        var now = DateTime.Now;
        foreach (var p in state.phones)
        {
            p.exceptTime = now.AddHours(p.validHours).ToString("yyyy-MM-dd HH:mm:ss");
            p.ctime = now.AddDays(-p.id % 100).ToString("yyyy-MM-dd HH:mm:ss");
            if (p.resourceStatus is 1 or 2) p.maintenanceEndTime = now.AddHours(6).ToString("yyyy-MM-dd HH:mm");
        }
        return state;
    }

    public Phone? Find(long id) => phones.FirstOrDefault(p => p.id == id);

    /// <summary>用私钥解密客户端 RSA 加密的密码（Base64）；解不开为 null</summary>
    public string? Decrypt(string? cipher)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(rsaPrivateKey), out _);
            return Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(cipher ?? ""), RSAEncryptionPadding.Pkcs1));
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return null; }
    }

    /// <summary>列表里应答的云机</summary>
    public JsonObject Out(Phone p)
    {
        var node = JsonSerializer.SerializeToNode(p, new JsonSerializerOptions(JsonSerializerDefaults.Web))!.AsObject();
        node.Remove("apps"); node.Remove("isPaas"); node.Remove("validHours");
        node["groupName"] = groups.FirstOrDefault(g => g.id == p.groupId)?.groupName;
        return node;
    }

    /// <summary>带连接信息的云机：设备端由本替身在请求的主机上提供</summary>
    public JsonObject Connect(Phone p, string host)
    {
        p.localIp ??= $"card-{p.resourceId}";
        p.sn ??= $"ZLSN{p.resourceId:D16}";
        p.cardToken = Guid.NewGuid().ToString("N");
        var node = Out(p);
        node["internetHttp"] = host;
        node["internetHttps"] = host;
        var ip = host.Split(':')[0];
        node["internetIp"] = ip;
        node["localIp"] = p.localIp;
        node["cardToken"] = p.cardToken;
        node["sn"] = p.sn;
        node["factory"] = p.isPaas ? "paas" : "zalvelix";
        if (p.isPaas)
            node["paasConnectInfo"] = JsonSerializer.SerializeToNode(new
            {
                instanceInfo = new { forwardServer = new[] { new { publicIp = host } } },
                vclustersPaasStreamToken = new { p.instanceId, ip, token = p.cardToken, signalInfo = new { signalTcp = host } },
                vclustersPaasControlToken = new { token = p.cardToken },
            });
        return node;
    }

    /// <summary>同一台云机换一台新设备（资源）：数据与应用都没了</summary>
    public void NewDevice(Phone p)
    {
        p.resourceId = phones.Max(x => x.resourceId) + 1;
        p.resourceStatus = 0;
        p.businessStatus = 0;
        p.apps.Clear();
        p.sn = null;
        p.localIp = null;
    }

    public object SessionOut(Session session, IEnumerable<long> linked, List<long> failList, string host) => new
    {
        sessionId = session.id,
        links = linked.Select(id => $"ws://{host}/groupControl?sessionId={session.id}&userCardId={id}").ToList(),
        failList,
        paasMasterId = session.masterId,
    };
}
