/*
 * Renames a batch of phones to one name. Ok checks that there are ids and validates the trimmed
 * name with the single-phone rule. It then sends every id paired with the same name in one
 * request. On success it closes with DialogResult true; on failure it shows the server message in
 * the dialog.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using ZalveLix.Business;
using ZalveLix.Views;
using ZalveLix.WindowViews;

namespace ZalveLix.ViewModels.CloudPhone;

/// <summary>
/// 批量修改名称：输入一个名称，所选设备统一改为该名称
/// </summary>
public partial class UpdateDiskNameBatchViewModel : ViewModelBase
{
    private Window? Window => VDialogPageView.Get(View);

    /// <summary>
    /// 要改名的云机 ID
    /// </summary>
    public List<long> IdList { get; init; } = [];

    /// <summary>
    /// 新名称
    /// </summary>
    [ObservableProperty]
    private string diskName = "";

    public void Close()
    {
        Window?.Close();
    }

    public async void Ok()
    {
        var name = DiskName?.Trim() ?? "";
        // The id check comes before name validation, so an empty list warns about no phones even
        // when the name is also invalid.
        if (IdList.Count == 0)
        {
            VToastBox.Show(Window, "没有可修改名称的云机", 60, 170, 2000, VToastState.Warning);
            return;
        }
        if (!UpdateDiskNameViewModel.CheckName(Window, name))
        {
            return;
        }

        // E.g. ids 5 and 9 with name A send (5, A) and (9, A).
        var result = await VLogic.UpdateDiskNameList(IdList.Select(id => (id, name)));
        if (result?.IsSuccess == true)
        {
            if (Window is { } win)
            {
                win.DialogResult = true;
            }
            // The server message is used as the success text when present.
            VToastBox.ShowSuccess(result.msg ?? "修改成功");
        }
        else
        {
            VToastBox.Show(Window, result?.msg ?? "修改失败", 60, 170, 2000, VToastState.Warning);
        }
    }
}
