/*
 * Confirms a device transfer to the given account and count. Close and Ok only set DialogResult
 * false or true for the caller to read.
 */
using ZalveLix.Views;

namespace ZalveLix.ViewModels.CloudPhone;

/// <summary>
/// 转移确认：转入账号与台数
/// </summary>
public class TransferConfirmViewModel : ViewModelBase
{
    /// <summary>
    /// 转入账号（手机号）
    /// </summary>
    public string Phone { get; init; } = "";

    /// <summary>
    /// 转移台数
    /// </summary>
    public int Count { get; init; }

    public void Close()
    {
        if (VDialogPageView.Get(View) is { } win)
        {
            // False rather than a plain Close, so the caller gets an explicit no.
            win.DialogResult = false;
        }
    }

    public void Ok()
    {
        if (VDialogPageView.Get(View) is { } win)
        {
            win.DialogResult = true;
        }
    }
}
