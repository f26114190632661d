/*
 * Creates a group, or renames an existing one when Group is set. Ok trims the name and rejects
 * blanks. It then calls the add or the update service. Only on success does it write the name back
 * to Group, close with DialogResult true and toast.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using ZalveLix.Business;
using ZalveLix.Views;
using ZalveLix.WindowViews;

namespace ZalveLix.ViewModels.CloudPhone;

/// <summary>
/// 新建分组 / 修改分组名称
/// </summary>
public partial class EditGroupViewModel : ViewModelBase
{
    /// <summary>
    /// Looked up from the current View on each access; it may be null, hence the null-conditional
    /// calls.
    /// </summary>
    private Window? Window => VDialogPageView.Get(View);

    /// <summary>
    /// 要修改名称的分组（新建时为 null）
    /// </summary>
    public MultiWinMonitorGroupViewModel? Group { get; init; }

    [ObservableProperty]
    private string title = "";

    /// <summary>
    /// 分组名称
    /// </summary>
    [ObservableProperty]
    private string name = "";

    public void Close()
    {
        Window?.Close();
    }

    public async void Ok()
    {
        // Name may be null from binding, so it falls back to empty; a name of only spaces trims to
        // empty and is rejected.
        var name = Name?.Trim() ?? "";
        if (name.Length == 0)
        {
            VToastBox.Show(Window, "请输入分组名称", 60, 170, 2000, VToastState.Warning);
            return;
        }

        var result = Group == null
            ? await VLogic.AddMultiWindowMonitorGroup(name)
            : await VLogic.UpdateMultiWindowMonitorGroup(Group.GroupId, name);
        if (result?.IsSuccess != true)
        {
            VToastBox.Show(Window, result?.msg ?? "操作失败", 60, 170, 2000, VToastState.Error);
            return;
        }

        // A rename updates the group object in place so its bound name changes without a reload; a
        // new group is not added to any list here.
        if (Group != null)
        {
            Group.GroupName = name;
        }
        if (Window is { } win)
        {
            win.DialogResult = true;
        }
        VToastBox.ShowSuccess(Group == null ? "添加成功" : "修改成功");
    }
}
