/*
 * Reuses DeviceChangeTipsView's layout and handlers unchanged, only with a different view model
 * type.
 */
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// 取消更换设备（与更换失败提示同一界面）
/// </summary>
public class DeviceChangeCancelTipsView : DeviceChangeTipsView
{
    public DeviceChangeCancelTipsView(DeviceChangeCancelTipsViewModel vm) : base(vm)
    {
    }
}
