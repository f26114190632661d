/*
 * Backs the dialog shown after a device change is submitted, exposing the server result and
 * closing its window.
 */
using ZalveLix.Models;
using ZalveLix.Views;

namespace ZalveLix.ViewModels.CloudPhone;

/// <summary>
/// 更换设备已提交
/// </summary>
public class DeviceChangeResultViewModel : ViewModelBase
{
    /// <summary>
    /// 服务端返回的结果（本次更换台数）
    /// </summary>
    public DeviceChangeOrderModel? Model { get; init; }

    public void Close()
    {
        VDialogPageView.Get(View)?.Close();
    }
}
