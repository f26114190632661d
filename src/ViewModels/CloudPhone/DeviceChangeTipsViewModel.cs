/*
 * Backs a confirm dialog after a failed device change, offering retry or restore depending on
 * FailOperationType. Text, OkText and Submit are virtual, so subclasses swap the message and
 * server call while Ok keeps one flow: submit, then toast and close on success, or show the error
 * inside the dialog.
 */
using ZalveLix.Business;
using ZalveLix.Views;
using ZalveLix.WindowViews;

namespace ZalveLix.ViewModels.CloudPhone;

/// <summary>
/// 更换设备失败：重新更换或恢复云手机
/// </summary>
public class DeviceChangeTipsViewModel : ViewModelBase
{
    public long PhoneId { get; init; }

    /// <summary>
    /// 2 云手机更换设备失败（重新更换） 11 云手机恢复失败（恢复）
    /// </summary>
    public int FailOperationType { get; init; }

    /// <summary>
    /// Only 11 gives the restore wording; any other value, including 2, gives the retry wording.
    /// </summary>
    public virtual string Text => FailOperationType == 11
        ? "云手机数据迁移未完成，恢复后将使用新设备，未迁移的数据无法找回，是否恢复？"
        : "云手机更换设备失败，是否重新更换？";

    public virtual string OkText => FailOperationType == 11 ? "恢复" : "重新更换";

    /// <summary>
    /// 提交到服务端
    /// </summary>
    protected virtual ValueTask<ApiResult?> Submit() => VLogic.DeviceChangeRetry(PhoneId, FailOperationType);

    public void Close()
    {
        VDialogPageView.Get(View)?.Close();
    }

    public async void Ok()
    {
        var win = VDialogPageView.Get(View);
        var api = await Submit();
        if (api?.IsSuccess == true)
        {
            VToastBox.ShowSuccess($"{OkText}已提交");
            if (win != null)
            {
                // In WPF, setting DialogResult on a modal window closes it; on failure the dialog
                // stays open with the error toast.
                win.DialogResult = true;
            }
        }
        else
        {
            VToastBox.Show(win, api?.msg ?? "操作失败", 60, 170, 2000, VToastState.Error);
        }
    }
}
