/*
 * Private handlers and helpers for a playback window view model. Timers poll stream statistics and
 * status, the connect timer's expiry marks the link as failed, and the state, resolution, frame
 * and code callbacks update the bound properties. When the first frame is painted,
 * OnFirstFramePainted stops the connect stopwatch and timer, reveals the embedded control and
 * picks uniform or fill scaling from the window state. It then takes one of two paths: PaaS phones
 * get input-method, status, resolution and exception-timer setup, and other phones report
 * connection success and start the status timer. Rotation and toast helpers complete the set.
 */
using BY;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZalveLix.Foundation.Enums;
using ZalveLix.Foundation.Extensions;
using ZalveLix.Foundation.External;
using ZalveLix.Models;
using ZalveLix.Views;
using ZalveLix.WindowViews;
using ZalveLix.ViewModels.CloudPhone;
using Windows.Win32;

namespace ZalveLix.ViewModels
{
    /// <summary>
    /// WebRTC 播放窗口 ViewModel
    /// </summary>
    public partial class VMediaChannelViewModel : ViewModelBase
    {
        #region Private Method
        /// <summary>
        /// True when the item's phone id equals this window's phone id; IsCurrentPhoneItem,
        /// IsRootPhone and IsRootPhoneItem apply the same test.
        /// </summary>
        private bool IsCurrentPhone(ZalveLix.ViewModels.CloudPhone.PhoneItemViewModel x) => x.Phone.id == this.Phone.id;

        private bool IsCurrentPhoneItem(ZalveLix.ViewModels.CloudPhone.PhoneItemViewModel x) => x.Phone.id == this.Phone.id;

        /// <summary>
        /// 视频下清晰度切换时处理选中状态。
        /// </summary>
        /// <param name="x"></param>
        private void UnselectOtherDefinition(VItemViewModel<int> x)
        {
            // Compares by reference against the current definitionItem, so only that exact
            // instance keeps its selection and any other item passed in is cleared.
            if (x != this.definitionItem)
            {
                x.IsSelected = false;
            }
        }

        /// <summary>
        /// 定时拉取视频统计。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StatsPullTimer_Tick(object sender, EventArgs e)
        {
            // Skips the request while unconnected, so ticks before connecting or after a drop do
            // nothing.
            if (video.IsConnected)
            {
                video.GetStats();
            }
        }

        /// <summary>
        /// 连接超时
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WebConnecter_OverTime(object sender, EventArgs e)
        {
            ErrorVisibility = Visibility.Visible;
            // Stopping and clearing the timer means OnFirstFramePainted's null-conditional Stop
            // does nothing if a frame still arrives later.
            this.webRtcConnectTimer.Stop();
            this.webRtcConnectTimer = null;
            // Stores fresh params with only a round-trip time of 999 set, both as RtcParams and as
            // the input to the latency state update.
            var timeoutParams = (this.RtcParams = new WebRtcParams
            {
                CurrentRoundTripTime = 999
            });
            this.WebRtcLatencyState(timeoutParams);
            // The toast and the link report run only while the window is still loaded; the toast
            // is queued on the view's dispatcher because it touches UI.
            if (this.View.IsLoaded)
            {
                this.View.Dispatcher.InvokeAsync(new Action(() =>
                {
                    VToastBox.Show2(this.View, "[5052]网络异常,请稍后尝试", 60.0, 170.0, 2000, VToastState.Warning);
                }));
                // Missing network analysis or log text is sent as an empty string; the log is
                // cleared afterwards so the next attempt starts with an empty log.
                this.ReportCardLinkLog((this.WebRtcNetAnalysis?.OutIpPort ?? ""), this.webRtcStartConnectedTime, 0, 2, (this.video.LogMessage?.ToString() ?? ""));
                this.video.LogMessage = null;
            }
        }

        private void ShowNetworkErrorToast()
        {
            VToastBox.Show2(this.View, "[5051]网络异常,请稍后尝试", 60.0, 170.0, 2000, VToastState.Warning);
        }

        /// <summary>
        /// 媒体流状态变化
        /// </summary>
        /// <param name="state"></param>
        private void MediaClient_StateChanged(PaaSMediaStreamState state)
        {
            // Only Disconnected and Failed act here, and both go to OnMediaStreamDisconnected; the
            // Connected state is set in OnFirstFramePainted instead.
            switch (state)
            {
                case PaaSMediaStreamState.Connecting:
                    break;
                case PaaSMediaStreamState.Connected:
                    break;
                case PaaSMediaStreamState.Disconnected:
                case PaaSMediaStreamState.Failed:
                    this.OnMediaStreamDisconnected(); break;

            }
        }

        /// <summary>
        /// 横竖屏通知
        /// </summary>
        /// <param name="code"></param>
        /// <param name="message"></param>
        /// <param name="w"></param>
        /// <param name="h"></param>
        private void MediaClient_ResolutionChanged(int code, string message, int w, int h)
        {
            //统一按竖屏处理，高度不小于宽度
            if (w > h)
            {
                // Swaps so height is never smaller than width, e.g. w=1920, h=1080 is stored as
                // 1080 wide by 1920 high.
                var temp = h;
                h = w;
                w = temp;
            }
            // Only the width and height slots carry values; the outer arguments are 0.
            this.resolution = new ResolutionRatio(0, w, h, 0);
        }

        /// <summary>
        /// 获取状态
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StreamStatusTimer_Tick(object sender, EventArgs e)
        {
            // Null-conditional, so a tick before the client exists or after it is cleared is a
            // no-op.
            this.mediaClient?.GetStreamStatus();
        }

        /// <summary>
        /// 画面显示
        /// </summary>
        private void Video_Rendered(WriteableBitmap render)
        {
            // Each rendered bitmap replaces the bound Writeable property.
            this.Writeable = render;
        }

        /// <summary>
        /// message id = 104 data
        /// </summary>
        /// <param name="code"></param>
        /// <param name="status"></param>
        private void Video_CodeReceived(VVideoCode code, string status)
        {
            // Queued on the view's dispatcher because both branches set bound state; codes other
            // than ScreenStatus and FirstFrame are ignored.
            this.View.Dispatcher.InvokeAsync(() =>
            {
                if (code == VVideoCode.ScreenStatus)
                {
                    // The status text is parsed with ToInt32 and passed as the first ScreenEvent
                    // argument, with 0 as the second.
                    this.ScreenEvent(status.ToInt32(), 0);
                }
                else if (code == VVideoCode.FirstFrame)
                {
                    this.IsLoading = false;
                }
            });
        }

        /// <summary>
        /// 播放成功后执行消除开屏画面,应该在第一帧画面出来后才能执行
        /// </summary>
        private void OnFirstFramePainted()
        {
            if (this.EmbedMediaControl is not null)
            {
                // The embedded control is shown through Win32 ShowWindow only now, once a frame
                // exists, so no blank surface appears first.
                _ = PInvoke.ShowWindow((Windows.Win32.Foundation.HWND)this.EmbedMediaControl.Handle, Windows.Win32.UI.WindowsAndMessaging.SHOW_WINDOW_CMD.SW_SHOW);
            }
            if (this.mediaClient is not null)
            {
                this.mediaClient.State = PaaSMediaStreamState.Connected;
            }
            this.isReload = false;
            ShowStopwatch.Stop();
            // The stopwatch's elapsed time is recorded as OneFrameTime.
            this.OneFrameTime = this.ShowStopwatch.Elapsed;
            this.webRtcConnectTimer?.Stop();
            this.webRtcConnectTimer = null;
            this.WebRtcVisibility = Visibility.Visible;
            this.IsLoading = false;

            // A maximized window uses Uniform and SetScale(true); any other state uses Fill and
            // SetScale(false).
            if (this.View.WindowState == WindowState.Maximized)
            {
                this.mediaClient?.Uniform();
                this.video?.SetScale(true);
            }
            else
            {
                this.mediaClient?.Fill();
                this.video?.SetScale(false);
            }
            // The null-forgiving operator assumes Phone is set by this point.
            if (this.Phone!.IsPaaS)
            {
                // Native input method follows the user setting, opened or closed explicitly each
                // time.
                if (V.UserSettings.IsNativeInputMethod)
                {
                    this.mediaClient?.OpenNativeInputMethod();
                }
                else
                {
                    this.mediaClient?.CloseNativeInputMethod();
                }
                this.mediaClient?.GetStreamStatus();
                this.mediaClient?.GetResolution();
                this.mediaClient?.SubscribeVirtualMicrophoneCamera(false, true, V.DeviceId ?? "");
                this.SendDisplayApp();

                this.isSwitching = false;
                // The IsEnabled check keeps a reload that paints a new first frame from attaching
                // a second Tick handler while the timer runs.
                if (!this.exceptTimer.IsEnabled)
                {
                    this.exceptTimer.Tick += this.ExceptTimer_Tick;
                    this.exceptTimer.Start();
                }
                if (this.isMultiControl)
                {
                    var master = MultiWinMonitorViewModel.CurrentMaster;
                    // In multi-control, when a master exists and this window is not it (compared
                    // by view Name), queues a DisableTouch sync command and unchecks this window.
                    if (master != null && View.Name != master.View?.Name)
                    {
                        MultiWinMonitorViewModel.AddSyncPaasCommand(View.Name, "DisableTouch");
                        MultiWinMonitorViewModel.ChangeMultiWinCheckStatusOff(this.View.Name);
                    }
                }
            }
            else
            {
                // Non-PaaS path: marks success, starts status polling and subscribes the virtual
                // microphone/camera on the video object.
                this.ConnectSuccess();
                this.statusTimer.Start();
                this.video?.GetStats();
                this.video?.SubscribeVirtualMicrophoneCamera(false, true, V.DeviceId ?? "");
                if (video is not null)
                {
                    video.LogMessage = null;
                    // Applies the selected definition's bitrate, or 0 when nothing is selected.
                    this.BitRate(this.definitionItem?.Value ?? 0);
                }

                // A single window follows the virtual key mapping setting; multi-control always
                // passes true.
                if (!this.isMultiControl)
                {
                    this.video?.SetPauseSendControl(V.UserSettings.IsVirtualKeyMapping);
                }
                else
                {
                    this.video?.SetPauseSendControl(true);
                }
            }
            // Focuses the view once setup ends, on both paths.
            this.View?.Focus();
        }

        /// <summary>
        /// 夹在方向（强制方向问题）
        /// </summary>
        private void WebRtcRotation2()
        {
            //是竖屏
            if (this.currentWindowDirection == VScreenDirection.Vertical)
            {
                //视频是竖屏
                if (this.currentVideoDirection == VScreenDirection.Vertical)
                {
                    //0度显示（竖屏）
                    this.mediaClient?.ScreenOrientation(this.rotationValue = 0);
                    // The client and the video receive the same value, written into rotationValue
                    // by the assignment expression; matching directions give 0.
                    this.video?.SetVideoRotation(this.rotationValue = 0, nameof(WebRtcRotation2));
                }
                else //视频是横屏
                {
                    //顺时针转90 转为竖屏（左边到顶部）
                    this.mediaClient?.ScreenOrientation(this.rotationValue = 270);
                    // A vertical window showing horizontal video uses 270 for both the client and
                    // the video.
                    this.video?.SetVideoRotation(this.rotationValue = 270, nameof(WebRtcRotation2));
                }
            }
            else if (this.currentWindowDirection == VScreenDirection.Horizontal)//是横屏
            {
                if (this.currentVideoDirection == VScreenDirection.Horizontal)//视频横屏
                {
                    this.mediaClient?.ScreenOrientation(this.rotationValue = 0);
                    this.video?.SetVideoRotation(this.rotationValue = 0, nameof(WebRtcRotation2));
                }
                else //视频竖屏
                {
                    //需要转90度
                    //顺时针转90 转为横屏（左边到顶部）
                    this.mediaClient?.ScreenOrientation(this.rotationValue = 270);
                    // A horizontal window showing vertical video also uses 270; a window direction
                    // that is neither Vertical nor Horizontal leaves rotation unchanged.
                    this.video?.SetVideoRotation(this.rotationValue = 270, nameof(WebRtcRotation2));
                }
            }
        }

        /// <summary>
        /// Same phone-id test as IsCurrentPhone.
        /// </summary>
        private bool IsRootPhone(ZalveLix.ViewModels.CloudPhone.PhoneItemViewModel x) => x.Phone.id == Phone.id;

        private bool IsRootPhoneItem(ZalveLix.ViewModels.CloudPhone.PhoneItemViewModel x) => x.Phone.id == this.Phone.id;

        private void ShowUnsupportedToast()
        {
            VToastBox.Show2(this.View, "当前云机不支持!", 60.0, 170.0);
        }

        private void ShowOperationSuccessToast()
        {
            VToastBox.Show2(this.View, "【操作成功，如有异常请联系客服】", 60.0, 170.0);
        }

        /// <summary>
        /// Same message and position as ShowUnsupportedToast.
        /// </summary>
        private void ShowUnsupportedToast2()
        {
            VToastBox.Show2(this.View, "当前云机不支持!", 60.0, 170.0);
        }

        /// <summary>
        /// Same message and position as ShowOperationSuccessToast.
        /// </summary>
        private void ShowOperationSuccessToast2()
        {
            VToastBox.Show2(this.View, "【操作成功，如有异常请联系客服】", 60.0, 170.0);
        }

        private void ClipboardView_Closed(object sender, RoutedEventArgs e)
        {
            // On close, resets the reproduce flag and drops both the view and the view model
            // references so the closed window is not reused.
            this.isReProduceText = false;
            this.ClipboardViewModel = null;
            this.clipboardView = null;
        }
        #endregion
    }
}
