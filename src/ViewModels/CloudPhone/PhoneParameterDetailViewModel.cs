/*
 * Shows a phone's parameter dialog. Show starts Loaded before opening the dialog, so the dialog
 * first shows the passed model and switches to the fresh one when it arrives.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZalveLix.Business;
using ZalveLix.Models;
using ZalveLix.Views;
using ZalveLix.Views.CloudPhone;

namespace ZalveLix.ViewModels.CloudPhone;

/// <summary>
/// 云机参数详情ViewModel
/// </summary>
public partial class PhoneParameterDetailViewModel : ViewModelBase
{
    [ObservableProperty]
    private CloudPhoneModel phone;

    public PhoneParameterDetailViewModel(CloudPhoneModel phone)
    {
        this.phone = phone;
    }

    /// <summary>
    /// 弹出云机参数详情（先显示已有数据，再取最新参数）
    /// </summary>
    public static void Show(CloudPhoneModel phone)
    {
        var vm = new PhoneParameterDetailViewModel(phone);
        vm.Loaded();
        VDialogPageView.ShowDialog(new PhoneParameterDetailView(vm));
    }

    /// <summary>
    /// 取最新参数
    /// </summary>
    public async void Loaded()
    {
        var res = await VLogic.GetPhoneObj(Phone.id);
        // On failure or an empty result the passed model stays shown, with no message.
        if (res?.IsSuccess == true && res.As() is { } model)
        {
            // The fresh model keeps the old internet IP when the server returns none.
            model.internetIp ??= Phone.internetIp;
            // Replacing Phone raises a change so the dialog rebinds to the new object; the passed
            // object is not modified.
            Phone = model;
        }
    }

    public void Close()
    {
        VDialogPageView.Get(View)?.Close();
    }
}
