/*
 * Part of a monitor tile view model: it draws the latest frame bytes into the tile and routes left
 * clicks on the tile. ImageRender checks that frame data exists, that the phone isn't waiting and
 * that the buffer holds a full BGRA frame. It then pins the bytes, hands them to RenderCore and
 * clears IsRendering on exit. HandleClickOpenStreamWindow tries, in order, the add-new slot,
 * selection toggling and the overdue prompt, and finally opens the stream window.
 */
using System.Windows;
using System.Windows.Input;
using Serilog;
using ZalveLix.Foundation;
using ZalveLix.Views;
using ZalveLix.Views.CloudPhone;

namespace ZalveLix.ViewModels.CloudPhone;

public partial class MachineMonitorItemViewModel
{
    /// <summary>
    /// 是否已挂载（声卡与连接信息已取到），未挂载的在截图前先挂载
    /// </summary>
    public bool IsLoadSound => MediaStreamClient != null || MountState == 0;

    /// <summary>
    /// 刷新（不强制重新挂载）
    /// </summary>
    public ValueTask Refresh() => Refresh(false);

    /// <summary>
    /// 把 ImageBytes（BGRA 像素，ImageWidth x ImageHeight）画到 Writeable
    /// </summary>
    public unsafe void ImageRender(bool isPaaS = false)
    {
        try
        {
            if (ImageBytes.Array == null || ImageBytes.Count == 0 || PhoneVM.IsWaiting)
            {
                // Diagnostics are built only when enabled; the message tells a missing frame apart
                // from the waiting mask.
                if (PreviewDiag.Enabled) PreviewDiag.Change(Id, "render", "渲染", PhoneVM.DiskName, ImageBytes.Count == 0 ? "跳过:还没有图像数据" : "跳过:等待遮罩中(IsWaiting=true)");
                return;
            }

            // A full frame needs width × height × 4 bytes; e.g. 720x1280 needs 3,686,400, so a
            // shorter buffer is skipped rather than read past its end.
            if (ImageBytes.Count < ImageWidth * ImageHeight * 4)
            {
                PreviewDiag.Change(Id, "render", "渲染", PhoneVM.DiskName, $"跳过:像素不足 {ImageBytes.Count} < {ImageWidth}x{ImageHeight}x4");
                return;
            }

            // Stamped only when a full frame is about to be drawn.
            LastRenderOkTick = Environment.TickCount64;
            if (PreviewDiag.Enabled) PreviewDiag.Change(Id, "render", "渲染", PhoneVM.DiskName, $"正常渲染 {ImageWidth}x{ImageHeight} isPaaS={isPaaS}");
            // Pinning keeps the array from moving while RenderCore reads it through a raw pointer;
            // AsSpan covers only the segment's own range of the array.
            fixed (byte* src = ImageBytes.AsSpan())
            {
                RenderCore(src, ImageBytes.Count, isPaaS);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "ImageRender");
        }
        finally
        {
            // Runs on every exit path, so a skip or an error still clears IsRendering.
            IsRendering = false;
        }
    }

    /// <summary>
    /// 点击卡片：新增位去购买；同步中的设备切主控；批量模式（或按住 Shift）切换选中；
    /// 过期设备弹到期提示；其余打开云机窗口。isView 为 false 时（菜单里打开）不做选中
    /// </summary>
    private async Task HandleClickOpenStreamWindow(MouseButton button, bool isView)
    {
        // Only the left button acts; other buttons return at once.
        if (button != MouseButton.Left) return;

        if (IsNewAdded == Visibility.Visible)
        {
            V.MainWindow.VM.ToBuy();
            return;
        }

        // Toggling needs a click from the tile itself, a phone that isn't synchronized, and batch
        // mode or Shift held; a disabled tile swallows the click without toggling.
        if (isView && !IsSynchronize && (IsSelectedMode || MultiWinMonitorViewModel.Self?.IsShiftState() == true))
        {
            if (IsEnabled) Selected = !Selected;
            return;
        }

        // An overdue phone gets the expiry dialog instead of a stream window.
        if (PhoneVM.Phone.overdue)
        {
            VDialogPageView.ShowDialog(new CloudPhoneTimeExpiredView(new CloudPhoneTimeExpiredViewModel(PhoneVM.Phone)));
            return;
        }

        await OpenStreamWindow();
    }
}
