/*
 * Wraps the PaaS SDK client for a single cloud-phone stream and holds the connection details that
 * every call needs. SetWebRtcInfo copies the connection values from a CloudPhoneModel into private
 * fields. It picks the control endpoint by probing the forwarding servers. Start uses those fields
 * to open the video stream into a native window and moves State through Connecting to Connected,
 * Failed, Timeout or Disconnected. The overridden SDK callbacks translate notifications into State
 * changes and the public Action properties, while the command methods check either State or the
 * four fields instanceId, controlServer, internalIp and controlToken before handing off to the
 * base client. SetWebRtcInfo has to finish before Start or any of those commands, or they return
 * early, return false or return -2.
 */
using Newtonsoft.Json;
using PaaSSdk;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZalveLix.Business;
using ZalveLix.Models;

namespace ZalveLix.Foundation.External
{
    /// <summary>
    /// PaaS 媒体流代理类。
    /// <para>
    /// 封装 PaaSClient，负责云机媒体流的连接、控制指令下发与回调分发。
    /// </para>
    /// </summary>
    public class PaaSMediaStream : PaaSClient
    {
        /// <summary>
        /// 获取云机系统分配的实例 ID。
        /// <para>
        /// 该 ID 由服务端在分配实例时返回，用于标识具体的云机实例。
        /// 部分 PaaS 调用（如预览截屏、截图下载等）需要此 ID。
        /// </para>
        /// </summary>
        private string instanceId;
        // 信令服务器
        private string internalIp;

        /// <summary>
        /// Read only by Start, where it is passed to StartStream as the stream token just before
        /// the window handle.
        /// </summary>
        private string videoToken;

        /// <summary>
        /// Holds the string returned by VLogic.PaaSNetworkAnalysis. Start wraps it in an
        /// IceAddressInfo with an empty second value and 1.
        /// </summary>
        private string iceServer;
        /// <summary>
        /// First argument to StartStream, taken from signalInfo.signalTcp.
        /// </summary>
        private string videoSignalTcp;
        // 控制服务器
        private string controlServer;
        /// <summary>
        /// Forms a set with instanceId, controlServer and internalIp. Every instance-addressed
        /// command checks all four with IsNullOrWhiteSpace and drops the request if any one is
        /// blank.
        /// </summary>
        private string controlToken;

        /// <summary>
        /// PaaS 云机实例 ID 属性。
        /// <para>
        /// 通过此属性可获取 SDK 为当前流分配的唯一实例标识，
        /// 在调用 modify、preview、snapshot 等需要实例 ID 的接口时使用。
        /// </para>
        /// </summary>
        internal string InstanceId => instanceId;

        public async ValueTask SetWebRtcInfo(CloudPhoneModel phone)
        {
            // Each guard returns before any field is written, so a partly filled paasConnectInfo
            // leaves every previously stored value in place. The six checks walk down the object
            // graph, so later dereferences in this method never meet these nulls.
            if (phone.paasConnectInfo == null)
            {
                return;
            }
            if (phone.paasConnectInfo.vclustersPaasStreamToken == null)
            {
                return;
            }
            if (phone.paasConnectInfo.instanceInfo == null)
            {
                return;
            }
            if (phone.paasConnectInfo.instanceInfo.forwardServer == null)
            {
                return;
            }
            if (phone.paasConnectInfo.vclustersPaasControlToken == null)
            {
                return;
            }
            if (phone.paasConnectInfo.vclustersPaasStreamToken.signalInfo == null)
            {
                return;
            }

            // The candidate control endpoints are the publicIp of each forwarding server, in list
            // order.
            var ipList = phone.paasConnectInfo.instanceInfo.forwardServer.Select(x => x.publicIp).ToList();

            // Probes the candidates with 1000 as the limit. No field has been assigned yet, so a
            // caller that does not await this method sees the old values until probing and the
            // network analysis both finish.
            var result = await NetworkSpeed.GetFastestConnectionAsync(ipList, 1000);
            instanceId = phone.paasConnectInfo.vclustersPaasStreamToken.instanceId; // 使用WebRtcInfo.instanceId

            // If the probe returns null, the control server is the first forwarding server's
            // publicIp. For example, with two servers where neither answers,
            // forwardServer[0].publicIp is used.
            controlServer = result?.Endpoint ?? phone.paasConnectInfo.instanceInfo.forwardServer[0].publicIp; // 使用云机列表钟得某一个IP
            internalIp = phone.paasConnectInfo.vclustersPaasStreamToken.ip; // 使用 vclustersPaasStreamToken.ip // 流订阅ip地址不一样也能进行媒体流播放
            controlToken = phone.paasConnectInfo.vclustersPaasControlToken.token; // 使用控制 token
            // The guards above already ensure vclustersPaasStreamToken is non-null, so the
            // "mediakit" fallback applies only when its token property itself is null.
            videoToken = phone.paasConnectInfo?.vclustersPaasStreamToken?.token ?? "mediakit"; // 使用流 token 固定参数(mediakit^/mediarelay^)

            // A second await. iceServer is written before videoSignalTcp, so both are set only
            // after this call returns.
            iceServer = await VLogic.PaaSNetworkAnalysis(phone);
            videoSignalTcp = phone.paasConnectInfo.vclustersPaasStreamToken.signalInfo.signalTcp; // 使用 vclustersPaasStreamToken.signalInfo.signalTcp
        }

        /// <summary>
        /// Used as the log prefix in IsConnected, ScreenShot and the other log lines that take {0}.
        /// </summary>
        private string name = "PaaSMediaStream";

        /// <summary>
        /// Static registry shared by all instances. This class only reads and clears it.
        /// ShutdownAll works on a snapshot of its values.
        /// </summary>
        public static readonly ConcurrentDictionary<long, PaaSMediaStream> Clients = new();

        /// <summary>
        /// 获取或设置当前连接状态。
        /// <para>
        /// 取值来源于 PaaSMediaStreamState 枚举，反映从准备、连接中到已连接、断开或失败等阶段。
        /// 应用层可通过该属性判断是否可以发送控制指令。
        /// </para>
        /// </summary>
        public PaaSMediaStreamState State { get; set; }

        /// <summary>
        /// 连接状态变更回调。
        /// <para>
        /// 当连接状态发生变化时触发，参数为最新的 PaaSMediaStreamState 值。
        /// 应用层可通过此回调处理连接失败、重连成功等场景。
        /// </para>
        /// </summary>
        public Action<PaaSMediaStreamState> ConnectStatus { get; set; } = null!;

        /// <summary>
        /// 画面分辨率变更回调。
        /// <para>
        /// 当远程视频流的分辨率发生变化时触发。
        /// 第一个参数为新宽度（单位：像素），第二个参数为新高度（单位：像素）。
        /// </para>
        /// </summary>
        public Action<int, int> FrameResolutionChanged { get; set; } = null!;

        /// <summary>
        /// 认证结果回调。
        /// <para>
        /// 当服务端对客户端进行身份认证后返回结果时触发。
        /// 第一个参数为认证结果码（0 为成功，其他值为失败原因码）。
        /// 第二个参数为认证结果描述信息。
        /// </para>
        /// </summary>
        public Action<int, string> AuthResult { get; set; } = null!;

        /// <summary>
        /// 首帧渲染完成回调。
        /// <para>
        /// 当视频解码器成功输出第一帧完整画面时触发。
        /// 应用层可在此回调中开始展示画面或隐藏加载动画。
        /// </para>
        /// </summary>
        public Action FirstFrameRendered { get; set; } = null!;

        /// <summary>
        /// 键盘显示或隐藏状态变更回调。
        /// <para>
        /// 当真机键盘窗口显示或隐藏时触发。第一个布尔参数为 true 表示键盘已显示，false 表示键盘已隐藏。
        /// </para>
        /// </summary>
        public Action<bool> KeyboardShowOrHidden { get; set; } = null!;

        /// <summary>
        /// 预览图像响应回调。
        /// <para>
        /// 当预览图像数据到达时触发。第一个参数为图像数据指针，第二个参数为图像数据大小（单位：字节）。
        /// </para>
        /// </summary>
        public Action<nint, int> PreviewResponse { get; set; } = null!;

        /// <summary>
        /// 流状态统计更新回调。
        /// <para>
        /// 定期上报编解码、网络等底层统计信息，包含当前分辨率、帧率、码率、延迟等性能指标。
        /// </para>
        /// </summary>
        public Action<WebRtcParams> StreamStatus { get; set; } = null!;

        /// <summary>
        /// 鼠标形状变更回调。
        /// <para>
        /// 当远程鼠标形状发生变化时触发，参数包括鼠标类型编号、热点 X 坐标、热点 Y 坐标、
        /// 形状宽度（像素）和形状高度（像素）。
        /// </para>
        /// </summary>
        public Action<int, int, int, int, int> MouseChanged { get; set; } = null!;

        /// <summary>
        /// 截屏状态回调。
        /// <para>
        /// 当截屏请求完成时触发，第一个参数为结果码，第二个参数为截图数据。
        /// </para>
        /// </summary>
        public Action<int, string> ScreenShotStatus { get; set; } = null!;

        /// <summary>
        /// 收到应用消息回调。
        /// <para>
        /// 当服务端推送应用消息时触发，参数包括结果码、结果描述和消息内容。
        /// </para>
        /// </summary>
        public Action<int, string, string> SubscribeAppMessage { get; set; } = null!;

        /// <summary>
        /// 摄像头通知回调。
        /// <para>
        /// 当虚拟摄像头状态变化时触发。布尔参数为 true 表示摄像头已开启，false 表示已关闭。
        /// 整数参数依次为视频宽度、视频高度和帧率 fps。
        /// </para>
        /// </summary>
        public Action<bool, int, int, int> CameraNotify { get; set; } = null!;

        /// <summary>
        /// 服务器消息通知回调。
        /// <para>
        /// 当服务端推送通知消息时触发，参数为通知内容字符串。
        /// </para>
        /// </summary>
        public Action<string> ServerMsgNotice { get; set; } = null!;

        /// <summary>
        /// PaaS 服务端下发的自定义消息回调。
        /// <para>
        /// 当服务端下发自定义消息时触发。第一个参数为推送者，第二个参数为用户自定义数据。
        /// </para>
        /// </summary>
        public Action<string, string> CustomMessage { get; set; } = null!;

        /// <summary>
        /// 获取系统 Root 权限结果回调。
        /// <para>
        /// 当 Root 权限检测返回结果时触发。第一个参数为实例 ID，第二个参数为响应码（0 为成功，其他值表示错误），第三个参数为响应描述信息，第四个参数为 Root 权限值。
        /// </para>
        /// </summary>
        public Action<string, int, string, int> SystemRootResult { get; set; } = null!;

        /// <summary>
        /// GPS 变更回调。
        /// <para>
        /// 当 GPS 定位发生变化时触发。第一个参数为实例 ID，第二个参数为响应码，第三个参数为变更后的经度，第四个参数为变更后的纬度。
        /// </para>
        /// </summary>
        public Action<string, int, string, string> GpsVariationChange { get; set; } = null!;

        /// <summary>
        /// 云机应用列表更新回调。
        /// <para>
        /// 当服务端成功返回应用列表时触发。参数为应用列表，客户端可据此在界面展示应用图标和名称。
        /// </para>
        /// </summary>
        public Action<List<AppPackageModel>> CloudPhoneAppInfoListResult { get; set; } = null!;

        /// <summary>
        /// 预览状态回调。
        /// <para>
        /// 当预览开始或停止时触发。第一个参数为预览状态（0 表示预览已开始，1 表示预览已停止），第二个参数为服务端返回码，第三个参数为错误描述。
        /// </para>
        /// </summary>
        public Action<int, int, string> PreviewStatus { get; set; } = null!;

        /// <summary>
        /// 分辨率查询结果回调。
        /// <para>
        /// 当查询 PaaS 云机分辨率完成时触发。第一个参数为分辨率查询结果码（0 表示成功），第二个参数为结果描述，第三个参数为宽度，第四个参数为高度。
        /// </para>
        /// </summary>
        public Action<int, string, int, int> SystemResolutionResult { get; set; } = null!;

        #region 事件

        /// <summary>
        /// The instanceId argument is dropped. Subscribers receive only the started flag 0, the
        /// server code and the message.
        /// </summary>
        public override void OnPreviewStarted(string instanceId, int code, string message)
        {
            PreviewStatus?.Invoke(0, code, message);
        }

        /// <summary>
        /// Same as the started callback but with flag 1, so a single PreviewStatus handler can tell
        /// start from stop.
        /// </summary>
        public override void OnPreviewStopped(string instanceId, int code, string message)
        {
            PreviewStatus?.Invoke(1, code, message);
        }

        /// <summary>
        /// Drops insId and forwards code, message and payload. Messages arrive here after
        /// SubscribeTopicMessageTransmission has been called.
        /// </summary>
        public override void OnAppMessageReceived(string insId, int code, string message, string appMessage)
        {
            SubscribeAppMessage?.Invoke(code, message, appMessage);
        }

        /// <summary>
        /// WPF clipboard access must happen on the UI thread, so the write is marshalled through
        /// Dispatcher.Invoke. That blocks this SDK callback until the UI thread runs it. Empty or
        /// whitespace-only remote content leaves the local clipboard unchanged.
        /// </summary>
        public override void OnClipboardChanged(string insId, string content)
        {
            if (string.IsNullOrWhiteSpace(content) == false)
            {
                Application.Current.Dispatcher.Invoke(() => Clipboard.SetDataObject(content));
            }
        }

        /// <summary>
        /// Accepted and ignored. A subscription outcome shows up only as the boolean returned by
        /// the Subscribe methods.
        /// </summary>
        public override void OnTopicSubscribed(string insId, int code, string message)
        {
        }

        /// <summary>
        /// Accepted and ignored. AppMessageTransmission reports only its immediate boolean.
        /// </summary>
        public override void OnAppMessageTransmitted(string insId, int code, string message)
        {
        }

        /// <summary>
        /// Only a zero code with an attached subscriber is processed. A null appList is parsed as
        /// "[]" and a null parse result becomes an empty list, so the subscriber gets a non-null
        /// list. The try also covers the subscriber's own code, so an exception thrown inside the
        /// handler is logged with the raw JSON instead of reaching the SDK.
        /// </summary>
        public override void OnGetAllAppListResponse(string insId, int code, string message, string appList)
        {
            if (code == 0 && CloudPhoneAppInfoListResult != null)
            {
                try
                {
                    var apps = JsonExtends.Json<List<AppPackageModel>>(appList ?? "[]") ?? new List<AppPackageModel>();
                    CloudPhoneAppInfoListResult.Invoke(apps);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "OnGetAllAppListResponse");
                    Log.Error("OnGetAllAppListResponse -> {appList}", appList);
                }
            }
        }

        /// <summary>
        /// Passes the code and image data. The message text is dropped, so a failing code arrives
        /// with whatever imageData the SDK supplied.
        /// </summary>
        public override void OnScreenshotTaken(string insId, int code, string message, string imageData)
        {
            ScreenShotStatus?.Invoke(code, imageData);
        }

        /// <summary>
        /// hScroll and vScroll are dropped. Only the cursor type, hotspot and size reach
        /// MouseChanged.
        /// </summary>
        public override void OnMouseChanged(int type, int x, int y, int width, int height, int hScroll, int vScroll)
        {
            MouseChanged?.Invoke(type, x, y, width, height);
        }

        /// <summary>
        /// Accepted and ignored. Timeouts from the SDK do not change State here.
        /// </summary>
        public override void OnTimeoutOccurred(string insId, int code, string message)
        {
        }

        /// <summary>
        /// Collapses the SDK's states into three outcomes. For example, kConnectionClosed becomes
        /// Disconnected and kChannelConnected becomes Connected. A status not listed leaves State
        /// unchanged, yet ConnectStatus still fires with the current value. The raw values 1000 and
        /// 1001 are cast because they have no named member and are treated as failures.
        /// </summary>
        public override void OnConnectionStatusChanged(CloudPhoneConnectState status, string _)
        {
            switch (status)
            {
                case CloudPhoneConnectState.kConnectionConnected:
                case CloudPhoneConnectState.kChannelConnected:
                case CloudPhoneConnectState.kConnectionCompleted:
                    State = PaaSMediaStreamState.Connected;
                    break;
                case CloudPhoneConnectState.kConnectionClosed:
                case CloudPhoneConnectState.kConnectionDisconnected:
                    State = PaaSMediaStreamState.Disconnected;
                    break;
                case CloudPhoneConnectState.kConnectionFailed:
                case (CloudPhoneConnectState)1000:
                case (CloudPhoneConnectState)1001:
                    State = PaaSMediaStreamState.Failed;
                    break;
            }

            ConnectStatus?.Invoke(State);
        }

        /// <summary>
        /// Only five fields are filled: latency becomes CurrentRoundTripTime and bitrate becomes
        /// PreReceive. packetLoss and jitter are not forwarded. A GetStreamStatus call ends up
        /// here.
        /// </summary>
        public override void OnStreamStats(int videoWidth, int videoHeight, float frameRate, int bitrate, int packetLoss, int latency, int jitter)
        {
            StreamStatus?.Invoke(new WebRtcParams
            {
                CurrentRoundTripTime = latency,
                FrameWidth = videoWidth,
                FrameHeight = videoHeight,
                FramesPerSecond = frameRate,
                PreReceive = bitrate
            });
        }

        /// <summary>
        /// Accepted and ignored. Shake returns no result to callers.
        /// </summary>
        public override void OnShakeCompleted(string insId, int code, string message)
        {
        }

        /// <summary>
        /// Progress for DownloadFile is logged only. No Action property exposes it.
        /// </summary>
        public override void OnFileTransferProgress(long taskId, string filePath, int code, int progress, byte isUpload)
        {
            Serilog.Log.Information("OnFileTransferProgress {0} {1} {2} {3} {4}", taskId, filePath, code, progress, isUpload);
        }

        /// <summary>
        /// Reports the decoded frame size, separate from the system resolution that GetResolution
        /// queries.
        /// </summary>
        public override void OnFrameResolutionChanged(int width, int height)
        {
            FrameResolutionChanged?.Invoke(width, height);
        }

        /// <summary>
        /// Drops instanceId. This is the reply path for GetResolution.
        /// </summary>
        public override void OnResolutionReceived(string instanceId, int code, string message, int width, int height)
        {
            SystemResolutionResult?.Invoke(code, message, width, height);
        }

        public override void OnFirstFrameRendered()
        {
            FirstFrameRendered?.Invoke();
        }

        public override void OnAuthResult(int result, string msg)
        {
            AuthResult?.Invoke(result, msg);
        }

        /// <summary>
        /// Accepted and ignored. Keyboard visibility is reported through the window show and hide
        /// callbacks below.
        /// </summary>
        public override void OnRealKeyboardStatus(int action)
        {
        }


        /// <summary>
        /// The keyboard height is discarded. Only the visible flag reaches KeyboardShowOrHidden.
        /// </summary>
        public override void OnRealKeyboardWindowShow(float height)
        {
            KeyboardShowOrHidden?.Invoke(true);
        }

        public override void OnRealKeyboardWindowHidden()
        {
            KeyboardShowOrHidden?.Invoke(false);
        }

        /// <summary>
        /// Only successful frames are forwarded, and failures are dropped without logging. The
        /// SDK's pointer is wrapped as an IntPtr and the bytes are not copied here, so the
        /// subscriber reads directly from the address the SDK passed.
        /// </summary>
        public override unsafe void OnPreviewResponse(string insId, int code, string message, byte* imageData, int imageSize)
        {
            if (code == 0 && PreviewResponse != null)
            {
                PreviewResponse(new IntPtr(imageData), imageSize);
            }
        }

        /// <summary>
        /// Logged before forwarding, so camera changes are recorded even with no subscriber.
        /// </summary>
        public override void OnCameraNotify(bool enable, int width, int height, int fps)
        {
            Serilog.Log.Information("OnCameraNotify enable={0} {1}x{2}@{3}", enable, width, height, fps);
            CameraNotify?.Invoke(enable, width, height, fps);
        }

        /// <summary>
        /// Logged, then forwarded unchanged.
        /// </summary>
        public override void OnServerMsgNotice(string data)
        {
            Serilog.Log.Information("OnServerMsgNotice {0}", data);
            ServerMsgNotice?.Invoke(data);
        }

        /// <summary>
        /// Logged with both values, then forwarded.
        /// </summary>
        public override void OnCustomMessage(string pusher, string userData) {
            Serilog.Log.Information("OnCustomMessage pusher={0} userData={1}", pusher, userData);
            CustomMessage?.Invoke(pusher, userData);
        }

        /// <summary>
        /// The log puts code and root before message, while the callback receives instanceId, code,
        /// message, root.
        /// </summary>
        public override void OnGetSystemRootResponse(string instanceId, int code, string message, int root) {
            Serilog.Log.Information("OnGetSystemRootResponse code={0} root={1} {2}", code, root, message);
            SystemRootResult?.Invoke(instanceId, code, message, root);
        }

        /// <summary>
        /// Longitude and latitude stay strings as the SDK supplies them.
        /// </summary>
        public override void OnGpsVariationChange(string instanceId, int code, string longitude, string latitude)
        {
            GpsVariationChange?.Invoke(instanceId, code, longitude, latitude);
        }
        #endregion

        /// <summary>
        /// Logs an error each time State is not Connected, so every dropped key command leaves a
        /// line that includes the current state.
        /// </summary>
        public bool IsConnected()
        {
            if (State != PaaSMediaStreamState.Connected)
            {
                Log.Error("{0} MediaStream State {1}", name, State);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 向 PaaS 媒体流发送按键组控制指令。
        /// <para>
        /// 调用 Android 键值映射（如 3 = Home、4 = Back、187 = 任务切换）相应按键操作。
        /// 只有当流处于已连接状态（Connected）时才会下发，否则静默返回。
        /// </para>
        /// 使用场景：模拟 Android 系统按键。
        /// </summary>
        public void Home()
        {
            // The key commands depend on State alone and not on the four connection fields. State
            // becomes Connected only through OnConnectionStatusChanged.
            if (IsConnected() == false)
            {
                return;
            }

            base.SendKey(3);
        }

        /// <summary>
        /// 向 PaaS 媒体流发送后退按键组控制指令。
        /// <para>
        /// 下发 Android 返回键（KeyCode=4）。
        /// 仅在 State == PaaSMediaStreamState.Connected 时才会调度单键控制指令，否则不做任何处理。
        /// </para>
        /// 使用场景：模拟物理返回按钮操作。
        /// </summary>
        public void Back()
        {
            if (IsConnected() == false)
            {
                return;
            }

            base.SendKey(4);
        }

        /// <summary>
        /// 向 PaaS 媒体流发送任务切换按键组控制指令。
        /// <para>
        /// 下发 Android 任务切换键（KeyCode=187）。
        /// 仅在 State == PaaSMediaStreamState.Connected 时才会下发，否则静默返回。
        /// </para>
        /// 使用场景：打开任务切换列表，用于多任务操作。
        /// </summary>
        public void Switch()
        {
            if (IsConnected() == false)
            {
                return;
            }

            base.SendKey(187);
        }

        /// <summary>
        /// 向 PaaS 媒体流下发音量增大指令。
        /// <para>
        /// 下发 Android 音量加按键（KeyCode=24）。
        /// 仅在 State == PaaSMediaStreamState.Connected 时才会下发，否则静默返回。
        /// </para>
        /// 使用场景：调节远程设备音量。
        /// </summary>
        public void VolumeUp()
        {
            if (IsConnected() == false)
            {
                return;
            }

            base.SendKey(24);
        }

        /// <summary>
        /// 向 PaaS 媒体流下发音量减小指令。
        /// <para>
        /// 下发 Android 音量减按键（KeyCode=25）。
        /// 仅在 State == PaaSMediaStreamState.Connected 时才会下发，否则静默返回。
        /// </para>
        /// 使用场景：调节远程设备音量。
        /// </summary>
        public void VolumeDown()
        {
            if (IsConnected() == false)
            {
                return;
            }

            base.SendKey(25);
        }

        /// <summary>
        /// 向 PaaS 媒体流发送键盘按键码控制指令。
        /// <para>
        /// 按键组控制指令，KeyCode 为传入按键转换后的 Android 键值（如 3 = Home、4 = Back、67 = 删除等）。
        /// 仅在 State == PaaSMediaStreamState.Connected 时才会下发指令。
        /// </para>
        /// 使用场景：模拟 Android 系统按键操作。
        /// </summary>
        public void SendKeyCode(Key key, int action)
        {
            if (IsConnected() == false)
            {
                return;
            }

            // Maps the WPF Key to an Android code with AndroidKeyCode.GetKeyCode, then calls the
            // int overload, which checks IsConnected again.
            SendKeyCode(AndroidKeyCode.GetKeyCode(key), action);
        }

        /// <summary>
        /// 向 PaaS 媒体流发送键盘按键码控制指令。
        /// <para>
        /// 按键组控制指令，keyCode 为 Android 键值映射（如 3 = Home、4 = Back、67 = 删除等）。
        /// 仅在 State == PaaSMediaStreamState.Connected 时才会下发指令。
        /// </para>
        /// 使用场景：模拟 Android 系统按键操作。
        /// </summary>
        public void SendKeyCode(int key, int action)
        {
            if (IsConnected() == false)
            {
                return;
            }

            // No three-argument overload is declared in this class, so this resolves to the base
            // client's SendKeyCode, with 0 as the third argument.
            SendKeyCode(key, action, 0);
        }

        /// <summary>
        /// 向 PaaS 媒体流发送退格键控制指令。
        /// <para>
        /// 按键组控制指令，KeyCode 为 67（Backspace），用于删除输入字符。
        /// 仅在 State == PaaSMediaStreamState.Connected 时才会下发指令。
        /// </para>
        /// 使用场景：在文本输入场景中模拟退格按键操作。
        /// </summary>
        public void InputBack()
        {
            if (IsConnected() == false)
            {
                return;
            }

            base.SendKey(67);
        }

        /// <summary>
        /// 获取 PaaS 媒体流的详细状态统计。
        /// <para>
        /// 服务端异步下发流状态统计（包含当前分辨率、帧率、码率、延迟等）。
        /// 仅在 State == PaaSMediaStreamState.Connected 时才会触发，否则不执行。
        /// 结果通过 StreamStatus 事件异步返回。
        /// </para>
        /// 使用场景：调试或监控媒体流的运行状态。
        /// </summary>
        public void GetStreamStatus()
        {
            if (IsConnected() == false)
            {
                return;
            }

            // The statistics are not returned. They come back later through OnStreamStats and then
            // StreamStatus.
            GetStats();
        }

        /// <summary>
        /// 截取 PaaS 云机当前屏幕。
        /// <para>
        /// 截屏请求指令，需要 InstanceId、ControlServer、InternalIp 和 ControlToken 均不为空。
        /// 服务端异步处理，结果通过 ScreenShotStatus 事件返回，包含状态码与图片数据。
        /// </para>
        /// 使用场景：获取远程设备屏幕截图。
        /// </summary>
        public void ScreenShot()
        {
            // Unlike the key commands, the screenshot depends on the four fields and not on State,
            // so it can be requested before the stream connects.
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlServer))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(internalIp))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlToken))
            {
                return;
            }

            Log.Information("{0} MediaStream ScreenShot1", name);
            // Resolves to the base five-argument ScreenShot with 100. The two log lines bracket
            // the call, so a missing second line points at this call.
            ScreenShot(instanceId, controlServer, internalIp, controlToken, 100);
            Log.Information("{0} MediaStream ScreenShot2", name);
        }

        /// <summary>
        /// 从 PaaS 云机下载文件到本地。
        /// <para>
        /// 文件下载请求指令，需要 InstanceId、ControlServer、InternalIp 和 ControlToken 均不为空。
        /// 本地保存路径为系统临时目录下的 cutscreen/{name}.png，文件名经重命名处理确保唯一。
        /// 服务端异步处理，传输进度通过 OnFileTransferProgress 回调返回。
        /// </para>
        /// 使用场景：从远程设备下载文件到本地。
        /// </summary>
        public void DownloadFile(string cloudPhoneFilename, string name)
        {
            // The parameter name hides the field of the same name, so this method never uses the
            // log prefix. Its log line starts with the remote file name instead.
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlServer))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(internalIp))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlToken))
            {
                return;
            }

            var tempPath = Path.GetTempPath();

            // Directory handed to DownloadFileEx. The local file name is built separately below.
            var path = Path.Combine(tempPath, "cutscreen");   // path一般填调用者应用的 Documents 或者 tempPath 路径

            // For example, with name "shot" this gives <temp>\cutscreen/shot.png. After
            // V.FileRename, only the final path segment is kept at the DownloadFileEx call.
            var localFile = Path.Combine(tempPath, "cutscreen/" + name + ".png");

            localFile = V.FileRename(localFile);

            // 兜底：若目录仍不存在则先创建，避免 DownloadFileEx 落空 OSError(2)
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }

            // The directory is passed with a trailing backslash and the file name separately, with
            // 100000 as the first argument. Completion is visible only through the progress log in
            // OnFileTransferProgress.
            DownloadFileEx(100000,cloudPhoneFilename,
                path + @"\", internalIp, controlServer, controlToken, Path.GetFileName(localFile));
            Log.Information("{0} MediaStream DownloadFile", cloudPhoneFilename);
        }

        /// <summary>
        /// 向 PaaS 媒体流发送晃动指令。
        /// <para>
        /// Shake 参数为 5。
        /// 仅在 State == PaaSMediaStreamState.Connected、instanceId、controlServer、internalIp、controlToken 均不为空时才会下发指令。
        /// </para>
        /// 使用场景：模拟摇晃设备。
        /// </summary>
        public void Shake()
        {
            // Shake checks both gates: State must be Connected and all four fields must be
            // present.
            if (IsConnected() == false)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(instanceId))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlServer))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(internalIp))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlToken))
            {
                return;
            }

            // Resolves to the base five-argument Shake with 5.
            Shake(instanceId, controlServer, internalIp, controlToken, 5);
        }

        /// <summary>
        /// 向 PaaS 媒体流发送 Blow 指令。
        /// <para>
        /// Blow 参数为 5。
        /// 仅在 State == PaaSMediaStreamState.Connected、instanceId、controlServer、internalIp、controlToken 均不为空时才会下发指令。
        /// </para>
        /// </summary>
        public void Blow()
        {
            // Same double gate as Shake before calling the base Blow with 5.
            if (IsConnected() == false)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(instanceId))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlServer))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(internalIp))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlToken))
            {
                return;
            }

            Blow(instanceId, controlServer, internalIp, controlToken, 5);
        }

        /// <summary>
        /// 向 PaaS 媒体流发送开启原生输入法指令。
        /// <para>
        /// 下发原生透传控制指令，value 参数为 1 代表开启原生输入法。
        /// </para>
        /// 使用场景：开启远程设备的原生输入法以进行文本输入。
        /// </summary>
        public void OpenNativeInputMethod()
        {
            // No State or field check. The value 1 goes straight to the base
            // SwitchKeyboardPassthrough.
            SwitchKeyboardPassthrough(1);
        }

        /// <summary>
        /// 向 PaaS 媒体流发送关闭原生输入法指令。
        /// <para>
        /// 下发原生透传控制指令，value 参数为 2 代表关闭原生输入法。
        /// </para>
        /// 使用场景：关闭远程设备的原生输入法。
        /// </summary>
        public void CloseNativeInputMethod()
        {
            // Sends 2. The instance-addressed CloseNativeInputMethodGroupControl sends 0 through a
            // different overload.
            SwitchKeyboardPassthrough(2);
        }

        /// <summary>
        /// 向 PaaS 媒体流发送文本输入指令。
        /// <para>
        /// 下发原生透传控制指令，value 为用户输入的文本内容。
        /// 当传入文本为空或全空白时不做任何处理。
        /// </para>
        /// 使用场景：通过原生输入法向远程设备发送文本内容。
        /// </summary>
        public void SendText(string text)
        {
            // Whitespace-only input such as a single space is dropped, so spaces cannot be sent
            // alone through this path. This path also skips the State and field checks.
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            SendKeyboardPassthroughValue(text);
        }

        #region 编排

        /// <summary>
        /// 向 PaaS 媒体流发送屏幕朝向指令。
        /// <para>
        /// 控制指令，orientation 为 0（竖屏）或 1（横屏）。
        /// </para>
        /// 使用场景：切换远程设备的屏幕方向。
        /// </summary>
        public void ScreenOrientation(int orientation)
        {
            // Forwarded without any gate, so it is issued even while disconnected.
            SetScreenOrientation(orientation);
        }

        /// <summary>
        /// 向 PaaS 媒体流发送修改卡分辨率指令。
        /// <para>
        /// 控制指令，设置云机实例的卡分辨率（宽度 × 高度 × 像素密度）。
        /// </para>
        /// 使用场景：修改远程设备的分辨率设置。
        /// </summary>
        public void CardSize(int cardWidth, int cardHeight, int cardDensity)
        {
            // Forwarded unchanged with no gate or range check on the three values.
            SetCardSize(cardWidth, cardHeight, cardDensity);
        }

        /// <summary>
        /// 向 PaaS 媒体流发送修改视频分辨率指令。
        /// <para>
        /// 控制指令，设置云机视频画面分辨率（宽度 × 高度 × fps 帧率）。
        /// fps 默认为 60。
        /// </para>
        /// 使用场景：修改远程设备的视频输出分辨率。
        /// </summary>
        public void VideoSize(int videoWidth, int videoHeight, int fps = 60)
        {
            // With no fps argument, 60 is sent. For example, VideoSize(720, 1280) sends 720, 1280,
            // 60.
            SetVideoSize(videoWidth, videoHeight, fps);
        }

        /// <summary>
        /// 开始预览抓图。
        /// <para>
        /// 需要 InstanceId、ControlServer、InternalIp 和 ControlToken 均不为空，否则记录警告并返回。
        /// 服务端异步处理，结果通过 PreviewResponse 事件返回图片数据。
        /// </para>
        /// 使用场景：远程预览云机屏幕画面。
        /// </summary>
        public void StartPreview(int w, int h, int q, int ms = 1)
        {
            // Each check logs a warning naming the first blank field it finds, then returns.
            // Frames arrive through OnPreviewResponse and the start or stop acknowledgement
            // through PreviewStatus.
            if (string.IsNullOrWhiteSpace(instanceId)) { Log.Warning("[PaaS预览] StartPreview 静默丢弃: instanceId 为空"); return; }
            if (string.IsNullOrWhiteSpace(controlServer)) { Log.Warning("[PaaS预览] StartPreview 静默丢弃: controlServer 为空"); return; }
            if (string.IsNullOrWhiteSpace(internalIp)) { Log.Warning("[PaaS预览] StartPreview 静默丢弃: internalIp 为空"); return; }
            if (string.IsNullOrWhiteSpace(controlToken)) { Log.Warning("[PaaS预览] StartPreview 静默丢弃: controlToken 为空"); return; }

            // ms defaults to 1 when the caller omits it.
            PreviewImageStart(instanceId, controlServer, internalIp, controlToken, w, h, q, ms);
        }

        /// <summary>
        /// 停止预览抓图。
        /// <para>
        /// 需要 InstanceId、ControlServer、InternalIp 和 ControlToken 均不为空，否则不做任何处理。
        /// </para>
        /// 使用场景：停止远程预览云机屏幕画面。
        /// </summary>
        public void StopPreview()
        {
            // Unlike StartPreview, a blank field here returns without logging.
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlServer))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(internalIp))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlToken))
            {
                return;
            }

            PreviewImageStop(instanceId, controlServer, internalIp, controlToken);
        }

        /// <summary>
        /// 启动 PaaS 媒体流连接并在指定窗口中渲染。
        /// <para>
        /// 调用 StartStream 建立流连接，参数包括实例 ID、控制服务器、内部 IP、控制 Token 和信令 Token 等连接信息。
        /// 如果 instanceId、controlServer、internalIp 或 controlToken 为空，则将 State 设置为 Failed 并返回 -2。
        /// 启动过程中会创建超时定时器；若连接在 2 秒内未建立，状态变为 Timeout 并释放资源。
        /// </para>
        /// 使用场景：发起与 PaaS 云机媒体流的连接。
        /// </summary>
        /// <param name="hwnd">用于视频渲染的原生窗口句柄。</param>
        /// <returns>连接结果。小于 0 表示失败，-1 表示异常，-2 表示参数无效，-3 表示连接超时。</returns>
        public int Start(nint hwnd)
        {
            // A blank field sets Failed and returns -2 without invoking ConnectStatus, unlike the
            // other failure paths below.
            if (string.IsNullOrWhiteSpace(instanceId) ||
                string.IsNullOrWhiteSpace(controlServer) ||
                string.IsNullOrWhiteSpace(internalIp) ||
                string.IsNullOrWhiteSpace(controlToken))
            {
                State = PaaSMediaStreamState.Failed;
                return -2;
            }

            // Declared outside the try so the catch block can dispose a timer that was already
            // created.
            Timer? timeoutTimer = null;

            try
            {
                // Connecting is reported before the timer exists, so subscribers see it even if
                // timer creation throws.
                State = PaaSMediaStreamState.Connecting;
                ConnectStatus?.Invoke(State);

                // A one-shot timer: the first fire is after two seconds and the infinite period
                // stops repeats. Its callback runs on a thread-pool thread, sets Timeout, reports
                // it and disposes the client.
                timeoutTimer = new Timer(_ =>
                {
                    State = PaaSMediaStreamState.Timeout;
                    ConnectStatus?.Invoke(State);
                    Dispose(); // 超时后释放资源
                }, null, TimeSpan.FromSeconds(2), Timeout.InfiniteTimeSpan);


                // The stream format and the numbers 720, 1280 and 30 are fixed here along with
                // several constant arguments. Only the window handle and the stored fields vary
                // between calls.
                var result = StartStream(videoSignalTcp
                    , new IceAddressInfo(iceServer, "", 1)
                    , instanceId, StreamFormat.H264
                    , 720, 1280, 30, 1, 0, 0, 0,
                    videoToken, hwnd, controlServer, internalIp, controlToken);

                // This check sees Timeout only when StartStream took longer than two seconds to
                // return. The timer callback has then already run Dispose.
                if (State == PaaSMediaStreamState.Timeout)
                    return -3;

                // When StartStream returns within two seconds, disposing the timer here prevents
                // the timeout callback from running.
                timeoutTimer.Dispose(); // 正常结束定时器

                // A negative result becomes Failed and is reported. A non-negative result is
                // returned as-is and State stays Connecting until OnConnectionStatusChanged
                // updates it.
                if (result < 0)
                {
                    State = PaaSMediaStreamState.Failed;
                    ConnectStatus?.Invoke(State);
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any exception, including one from StartStream, becomes -1 after Failed is
                // reported and the timer is released.
                Log.Error(ex, "XPaaSMediaStream.Start");
                State = PaaSMediaStreamState.Failed;
                ConnectStatus?.Invoke(State);

                timeoutTimer?.Dispose();
                return -1;
            }
        }

        /// <summary>
        /// 填充画面。
        /// <para>
        /// 调用 SetScale(false) 使画面填充满渲染区域。
        /// </para>
        /// </summary>
        public void Fill()
        {
            // Passes false to SetScale to stretch the picture over the whole render area.
            SetScale(false);
        }

        /// <summary>
        /// 均匀化画面。
        /// <para>
        /// 调用 SetScale(true) 以均匀缩放画面保持完整比例显示，渲染区域可能有空白。
        /// </para>
        /// </summary>
        public void Uniform()
        {
            // Passes true to SetScale, keeping the aspect ratio with possible empty bands.
            SetScale(true);
        }

        #endregion

        /// <summary>
        /// 停止 PaaS 媒体流连接。
        /// </summary>
        public void Stop()
        {
            // Makes Stop idempotent. The timeout path calls Dispose but leaves State at Timeout,
            // so a later Stop still calls DisconnectStream.
            if (State == PaaSMediaStreamState.Disposed)
            {
                return;
            }

            DisconnectStream();
            State = PaaSMediaStreamState.Disposed;
            ConnectStatus?.Invoke(State);
        }

        /// <summary>
        /// 应用程序退出时调用，停止全部云机媒体流和信令通道。
        /// </summary>
        public static void ShutdownAll()
        {
            // ToList takes a snapshot, so concurrent changes to the dictionary do not disturb the
            // loop.
            foreach (var client in Clients.Values.ToList())
            {
                // Stop and Dispose each have their own try, so one client's failure does not
                // prevent cleanup of the others.
                try { client.Stop(); }
                catch { }
                try { client.Dispose(); }
                catch { }
            }
            // The registry is emptied only after every client has been visited.
            Clients.Clear();
            // Called last, after all streams are stopped and disposed.
            ClientManager.Shutdown();
        }

        #region PaaS 媒体流按键组控制

        /// <summary>
        /// 按键组控制指令 - 下发 Android 按键指令。
        /// <para>
        /// 仅当参数（instanceId、controlServer、internalIp、controlToken）均有效时才会下发指令，
        /// 否则不做任何处理。
        /// </para>
        /// 使用场景：通过按键组控制指令模拟 Android 系统按键操作。
        /// </summary>
        public void SendKeyGroupControl(int keyCode)
        {
            // Depends on the four fields and not on State, unlike Home and Back, which use SendKey
            // and the State gate.
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlServer))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(internalIp))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlToken))
            {
                return;
            }

            // Calls the base overload that takes the connection fields plus the key code.
            SendKeyGroupControl(instanceId, controlServer, internalIp, controlToken, keyCode);
        }

        /// <summary>
        /// 按键组控制指令 - 下发多点触控事件（按下、移动、抬起）。
        /// <para>
        /// 仅当参数（instanceId、controlServer、internalIp、controlToken）均有效时才会下发指令，
        /// 否则不做任何处理。
        /// </para>
        /// 使用场景：模拟 Android 触摸屏的按下、移动、抬起手势。
        /// </summary>
        public void SendMultiTouchGroupControl(int action, int x, int y, int width, int height, int id)
        {
            // Same four-field gate. Coordinates and the pointer id pass through unchanged.
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlServer))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(internalIp))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlToken))
            {
                return;
            }

            // width and height go with x and y, so the base call receives the reference size
            // alongside the position.
            SendMultiTouchGroupControl(instanceId, controlServer, internalIp, controlToken, action, x, y, width, height, id);
        }

        #endregion

        #region PaaS 媒体流透传控制

        /// <summary>
        /// 透传控制指令 - 开启原生输入法。
        /// <para>
        /// 下发原生透传输入法控制指令，value 参数为 1 代表开启原生输入法。
        /// 仅当参数（instanceId、controlServer、internalIp、controlToken）均有效时才会下发指令，否则不做任何处理。
        /// </para>
        /// 使用场景：通过控制指令开启远程设备的原生输入法以进行文本输入。
        /// </summary>
        public void OpenNativeInputMethodGroupControl()
        {
            // The instance-addressed counterpart of OpenNativeInputMethod, using the five-argument
            // SwitchKeyboardPassthrough overload.
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlServer))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(internalIp))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlToken))
            {
                return;
            }

            // Sends 1, the same value as the field-free OpenNativeInputMethod.
            SwitchKeyboardPassthrough(instanceId, controlServer, internalIp, controlToken, 1);
        }

        /// <summary>
        /// 透传控制指令 - 关闭原生输入法。
        /// <para>
        /// 下发原生透传输入法控制指令，value 参数为 0 代表关闭原生输入法。
        /// 仅当参数（instanceId、controlServer、internalIp、controlToken）均有效时才会下发指令，否则不做任何处理。
        /// </para>
        /// 使用场景：通过控制指令关闭远程设备的原生输入法。
        /// </summary>
        public void CloseNativeInputMethodGroupControl()
        {
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlServer))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(internalIp))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlToken))
            {
                return;
            }

            // Sends 0 here, whereas CloseNativeInputMethod sends 2 through the one-argument
            // overload.
            SwitchKeyboardPassthrough(instanceId, controlServer, internalIp, controlToken, 0);
        }

        /// <summary>
        /// 透传控制指令 - 向远程设备发送粘贴文本指令。
        /// <para>
        /// 下发粘贴指令，将指定文本通过控制指令复制到远程设备剪贴板并执行粘贴操作。
        /// 仅当参数（instanceId、controlServer、internalIp、controlToken）均有效时才会下发指令，否则不做任何处理。
        /// </para>
        /// 使用场景：远程控制时复制本地文本到远程设备并粘贴。
        /// </summary>
        public void SendToClipboardAndExecutePaste(string text)
        {
            // Only the connection fields are checked. The text is forwarded even if empty, unlike
            // the one-argument SendText.
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlServer))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(internalIp))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlToken))
            {
                return;
            }

            // Resolves to the base overload that also takes the connection fields.
            SendToClipboardAndExecutePaste(instanceId, controlServer, internalIp, controlToken, text);
        }

        /// <summary>
        /// 透传控制指令 - 向远程设备发送剪贴板文本。
        /// <para>
        /// 下发剪贴板文本指令，将指定文本通过控制指令发送到远程设备剪贴板。
        /// 仅当参数（instanceId、controlServer、internalIp、controlToken）均有效时才会下发指令，否则不做任何处理。
        /// </para>
        /// 使用场景：远程控制时将本地剪贴板文本同步到远程设备。
        /// </summary>
        public void SendClipBoardForControl(string text)
        {
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlServer))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(internalIp))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlToken))
            {
                return;
            }

            // Passes 0 as the final argument to the base ClipBoard.
            ClipBoard(instanceId, controlServer, internalIp, controlToken, text, 0);
        }

        /// <summary>
        /// 透传控制指令 - 向远程设备发送文本输入。
        /// <para>
        /// 下发文本输入指令，将指定文本通过控制指令直接发送到远程设备输入框。
        /// 仅当参数（instanceId、controlServer、internalIp、controlToken）均有效时才会下发指令，否则不做任何处理。
        /// </para>
        /// 使用场景：远程控制时直接向远程设备发送文本输入指令。
        /// </summary>
        public void SendTextForControl(string text)
        {
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlServer))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(internalIp))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlToken))
            {
                return;
            }

            // Resolves to the base six-argument SendText with 0. This path differs from the
            // one-argument SendText, which uses SendKeyboardPassthroughValue and filters blank
            // text.
            SendText(instanceId, controlServer, internalIp, controlToken, text, 0);
        }

        #endregion

        #region PaaS 媒体流编排日志

        /// <summary>
        /// 获取 PaaS 云机的系统分辨率。
        /// <para>
        /// 仅当参数（InstanceId、ControlServer、InternalIp、ControlToken）均不为空时才会下发指令，
        /// 否则不做任何处理。结果通过 SystemResolutionResult 回调返回。
        /// </para>
        /// 使用场景：获取云机的实时系统分辨率。
        /// </summary>
        public void GetResolution()
        {
            // The width and height come back later through OnResolutionReceived and then
            // SystemResolutionResult.
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlServer))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(internalIp))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlToken))
            {
                return;
            }

            // Calls the base overload by the same name, with the four fields.
            GetResolution(instanceId, controlServer, internalIp, controlToken);
        }

        /// <summary>
        /// 获取 PaaS 云机上全部应用列表。
        /// <para>
        /// 仅当参数（InstanceId、ControlServer、InternalIp、ControlToken）均不为空时才会下发指令，
        /// 否则不做任何处理。结果通过 CloudPhoneAppInfoListResult 回调返回。
        /// </para>
        /// 使用场景：获取云机上安装的全部应用列表。
        /// </summary>
        public void GetAllAppList()
        {
            // The list comes back later through OnGetAllAppListResponse, which parses the JSON
            // into CloudPhoneAppInfoListResult.
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlServer))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(internalIp))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(controlToken))
            {
                return;
            }

            GetAllAppList(instanceId, controlServer, internalIp, controlToken);
        }

        /// <summary>
        /// 启动 PaaS 云机上的应用。
        /// <para>
        /// 参数不完整时返回 false，否则返回底层调用的结果。
        /// </para>
        /// 使用场景：启动 PaaS 云机上的应用。
        /// </summary>
        public bool AppStart(string packageName)
        {
            // A missing field returns false just as a failed base call does, so callers cannot
            // tell the two cases apart.
            if (string.IsNullOrWhiteSpace(instanceId)) return false;
            if (string.IsNullOrWhiteSpace(controlServer)) return false;
            if (string.IsNullOrWhiteSpace(internalIp)) return false;
            if (string.IsNullOrWhiteSpace(controlToken)) return false;

            // Passes 10 as the final argument, as the other package commands below do.
            return base.StartApp(instanceId, controlServer, internalIp, controlToken, packageName, 10);
        }

        /// <summary>
        /// 停止 PaaS 云机上的应用。
        /// <para>
        /// 参数不完整时返回 false，否则返回底层调用的结果。
        /// </para>
        /// 使用场景：停止 PaaS 云机上的应用。
        /// </summary>
        public bool AppStop(string packageName)
        {
            if (string.IsNullOrWhiteSpace(instanceId)) return false;
            if (string.IsNullOrWhiteSpace(controlServer)) return false;
            if (string.IsNullOrWhiteSpace(internalIp)) return false;
            if (string.IsNullOrWhiteSpace(controlToken)) return false;

            // Same pattern as AppStart, calling the base StopApp.
            return base.StopApp(instanceId, controlServer, internalIp, controlToken, packageName, 10);
        }

        /// <summary>
        /// 卸载 PaaS 云机上的应用。
        /// <para>
        /// 参数不完整时返回 false，否则返回底层调用的结果。
        /// </para>
        /// 使用场景：卸载 PaaS 云机上的应用。
        /// </summary>
        public bool AppUninstall(string packageName)
        {
            if (string.IsNullOrWhiteSpace(instanceId)) return false;
            if (string.IsNullOrWhiteSpace(controlServer)) return false;
            if (string.IsNullOrWhiteSpace(internalIp)) return false;
            if (string.IsNullOrWhiteSpace(controlToken)) return false;

            // Same pattern as AppStart, calling the base UninstallApp.
            return base.UninstallApp(instanceId, controlServer, internalIp, controlToken, packageName, 10);
        }

        /// <summary>
        /// 订阅消息主题。
        /// <para>
        /// 参数不完整时返回 false，否则返回底层调用的结果。
        /// </para>
        /// 使用场景：订阅应用消息主题。
        /// </summary>
        public bool SubscribeTopicMessageTransmission()
        {
            if (string.IsNullOrWhiteSpace(instanceId)) return false;
            if (string.IsNullOrWhiteSpace(controlServer)) return false;
            if (string.IsNullOrWhiteSpace(internalIp)) return false;
            if (string.IsNullOrWhiteSpace(controlToken)) return false;

            // After a true return, messages arrive through OnAppMessageReceived. OnTopicSubscribed
            // is empty, so this boolean is the only outcome.
            return base.SubscribeTopicMessageTransmission(instanceId, controlServer, internalIp, controlToken);
        }

        /// <summary>
        /// 订阅剪切板消息主题。
        /// <para>
        /// 调用底层订阅剪切板主题接口，仅当参数（InstanceId、ControlServer、InternalIp、ControlToken）均不为空时才会下发指令，否则返回 false。
        /// </para>
        /// 使用场景：订阅剪切板消息主题。
        /// </summary>
        public bool SubscribeTopicClipboardTransmission()
        {
            if (string.IsNullOrWhiteSpace(instanceId)) return false;
            if (string.IsNullOrWhiteSpace(controlServer)) return false;
            if (string.IsNullOrWhiteSpace(internalIp)) return false;
            if (string.IsNullOrWhiteSpace(controlToken)) return false;

            // Clipboard updates from the remote side then arrive through OnClipboardChanged.
            return base.SubscribeTopicClipboardTransmission(instanceId, controlServer, internalIp, controlToken);
        }

        /// <summary>
        /// 让指定应用在前台显示。
        /// <para>
        /// 参数不完整时返回 false，否则返回底层调用的结果。
        /// </para>
        /// 使用场景：将指定应用置于前台。
        /// </summary>
        public bool DisplayApp(List<string> packageNames)
        {
            if (string.IsNullOrWhiteSpace(instanceId)) return false;
            if (string.IsNullOrWhiteSpace(controlServer)) return false;
            if (string.IsNullOrWhiteSpace(internalIp)) return false;
            if (string.IsNullOrWhiteSpace(controlToken)) return false;

            // packageNames is handed to the base method as given, without a null or empty check.
            return base.DisplayApp(instanceId, controlServer, internalIp, controlToken, packageNames, 10);
        }

        /// <summary>
        /// 向应用发送消息。
        /// <para>
        /// 调用底层应用消息透传接口，仅当参数（InstanceId、ControlServer、InternalIp、ControlToken）均不为空时才会下发指令，否则返回 false。
        /// </para>
        /// 使用场景：向云机上的应用透传消息。
        /// </summary>
        public bool AppMessageTransmission(string packageName, string message)
        {
            if (string.IsNullOrWhiteSpace(instanceId)) return false;
            if (string.IsNullOrWhiteSpace(controlServer)) return false;
            if (string.IsNullOrWhiteSpace(internalIp)) return false;
            if (string.IsNullOrWhiteSpace(controlToken)) return false;

            // OnAppMessageTransmitted is empty, so the returned boolean is the only result the
            // caller gets.
            return base.AppMessageTransmission(instanceId, controlServer, internalIp, controlToken, packageName, message);
        }

        #endregion
    }
}
