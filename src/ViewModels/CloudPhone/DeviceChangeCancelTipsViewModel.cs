/*
 * Reuses the device change tips dialog to cancel a change during data migration, overriding only
 * the text, button label and server call.
 */
using ZalveLix.Business;

namespace ZalveLix.ViewModels.CloudPhone;

/// <summary>
/// 取消更换设备（数据迁移中）
/// </summary>
public class DeviceChangeCancelTipsViewModel : DeviceChangeTipsViewModel
{
    public override string Text => "取消后将停止数据迁移，云手机使用新设备，未迁移的数据无法找回。确定取消更换吗？";

    public override string OkText => "取消更换";

    protected override ValueTask<ApiResult?> Submit() => VLogic.DeviceChangeCancel(PhoneId);
}
