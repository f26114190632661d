/*
 * Renames one phone. CheckName, shared with the batch rename, rejects empty names and names over
 * 12 characters with a toast on the given window. Ok trims the input, validates it and sends a
 * one-item rename request. On success it writes the name to both the phone model and the item,
 * then closes with DialogResult true.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using ZalveLix.Business;
using ZalveLix.Views;
using ZalveLix.WindowViews;

namespace ZalveLix.ViewModels.CloudPhone;

/// <summary>
/// 单台云机改名
/// </summary>
public partial class UpdateDiskNameViewModel : ViewModelBase
{
    private Window? Window => VDialogPageView.Get(View);

    /// <summary>
    /// 要改名的云机
    /// </summary>
    public required PhoneItemViewModel Item { get; init; }

    /// <summary>
    /// 新名称
    /// </summary>
    [ObservableProperty]
    private string diskName = "";

    /// <summary>
    /// 设备名称校验：不能为空，不超过 12 个字符（单台与批量统一改名共用）
    /// </summary>
    internal static bool CheckName(Window? window, string name)
    {
        if (name.Length == 0)
        {
            VToastBox.Show(window, "请输入设备名称", 60, 170, 2000, VToastState.Warning);
            return false;
        }
        // Length counts UTF-16 code units, so each Chinese character counts as one and a
        // 13-character name is rejected.
        if (name.Length > 12)
        {
            VToastBox.Show(window, "重命名超过字符最大限制，请删除文字", 60, 170, 2000, VToastState.Error);
            return false;
        }
        return true;
    }

    public void Close()
    {
        Window?.Close();
    }

    public async void Ok()
    {
        // DiskName may be null from binding, so it falls back to empty, which CheckName then
        // rejects.
        var name = DiskName?.Trim() ?? "";
        if (!CheckName(Window, name))
        {
            return;
        }

        // Uses the list endpoint with a single (id, name) pair.
        var result = await VLogic.UpdateDiskNameList([(Item.Phone.id, name)]);
        if (result?.IsSuccess == true)
        {
            // Both the model and the view model copy are set so each shows the new name without a
            // reload.
            Item.Phone.diskName = name;
            Item.DiskName = name;
            if (Window is { } win)
            {
                win.DialogResult = true;
            }
            VToastBox.ShowSuccess(result.msg ?? "修改成功");
        }
        else
        {
            VToastBox.Show(Window, result?.msg ?? "修改失败", 60, 170, 2000, VToastState.Warning);
        }
    }
}
