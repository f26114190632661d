using ZalveLix.Models;
using ZalveLix.Views;

namespace ZalveLix.ViewModels.CloudPhone;

/// <summary>
/// 更换设备需补差价：订单信息，去订单记录支付
/// </summary>
public class DeviceChangeOrderViewModel : ViewModelBase
{
    /// <summary>
    /// 服务端返回的订单
    /// </summary>
    public DeviceChangeOrderModel? Model { get; init; }

    /// <summary>
    /// 更换的套餐商品 ID
    /// </summary>
    public long MealId { get; init; }

    /// <summary>
    /// 更换的套餐类型
    /// </summary>
    public string MealType { get; init; } = "";

    public int UserCardIdCount { get; init; }

    /// <summary>
    /// 更换的云机 ID，英文逗号隔开
    /// </summary>
    public string UserCardIds { get; init; } = "";

    /// <summary>
    /// 更换原因 1-4
    /// </summary>
    public int ReasonForReplacement { get; init; }

    /// <summary>
    /// 支付完成后的回调（支付在计费页面完成，由计费页面回调）
    /// </summary>
    public Action? SuccessCallback { get; init; }

    public void Close()
    {
        VDialogPageView.Get(View)?.Close();
    }

    /// <summary>
    /// 去支付：打开订单记录（计费页面）
    /// </summary>
    public void Pay()
    {
        Close();
        BuyViewModel.ToPage = 2;
        V.MainWindow.VM.ToBuy();
    }
}
