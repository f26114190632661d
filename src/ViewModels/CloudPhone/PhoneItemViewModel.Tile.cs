/*
 * Adds a notify-all refresh and a conversion to the (id, name) pair that rename requests use.
 */
namespace ZalveLix.ViewModels.CloudPhone;

public partial class PhoneItemViewModel
{
    /// <summary>
    /// 通知界面刷新全部绑定（如设备过期后剩余时间、遮罩文字一起变化）
    /// </summary>
    public void OnPropertyChanged()
    {
        // An empty property name tells WPF bindings that every property changed.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// 提交改名用的（ID, 名称）：有新名称（ReDiskName）取新名称，否则取当前名称
    /// </summary>
    public static implicit operator (long id, string diskName)(PhoneItemViewModel vm)
    {
        // A blank or whitespace new name falls back to the current DiskName.
        return (vm.Phone.id, string.IsNullOrWhiteSpace(vm.ReDiskName) ? vm.DiskName : vm.ReDiskName);
    }
}
