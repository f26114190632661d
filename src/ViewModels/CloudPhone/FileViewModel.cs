/*
 * Backs the file page of uploaded files, with upload, push and back navigation. Loaded fetches the
 * file records. Upload opens the upload dialog and then reloads. Push opens a push dialog for the
 * chosen files. Back restores the content view captured when this view model was created.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using ZalveLix.Business;
using ZalveLix.Models;
using ZalveLix.Views;
using ZalveLix.Views.CloudPhone;

namespace ZalveLix.ViewModels.CloudPhone;

/// <summary>
/// 文件页：已上传的文件
/// </summary>
public partial class FileViewModel : ViewModelBase
{
    /// <summary>
    /// 打开文件页前的内容页（返回时恢复）
    /// </summary>
    private readonly object? previousView = V.MainWindow?.VM.ContentView;

    [ObservableProperty]
    private ObservableCollection<FileUploadInfoModel> files = [];

    /// <summary>
    /// 加载文件记录
    /// </summary>
    public async void Loaded()
    {
        // Only page 1 with a limit of 500 is requested, so records beyond 500 don't appear.
        var res = await VLogic.GetPhoneFileRecords(0, page: 1, limit: 500);
        if (res?.IsSuccess != true)
        {
            VToastViewModel.Show(res?.msg ?? "获取文件列表失败");
            return;
        }
        // A new collection replaces the old one and raises a property change; a null list gives an
        // empty page.
        Files = new(res.As()?.list ?? []);
    }

    /// <summary>
    /// 打开上传弹窗，关闭后刷新列表
    /// </summary>
    public void Upload()
    {
        VDialogPageView.ShowDialog(new FileUploadView(new FileUploadViewModel()));
        Loaded();
    }

    /// <summary>
    /// 按套餐类型与分组选择云机，推送选中的文件
    /// </summary>
    public async void Push(List<FileUploadInfoModel> list)
    {
        if (list.Count == 0)
        {
            VToastViewModel.Show("请选择要推送的文件");
            return;
        }
        // Meal icons are loaded before the push dialog opens, since that dialog picks phones by
        // plan type.
        await V.LoadMealIcon();
        VDialogPageView.ShowDialog(new FilePushView(new FilePushViewModel
        {
            FileUploadInfoModelList = list.Select(x => new FileItemViewModel(x)).ToList(),
            Title = "推送文件",
        }));
    }

    /// <summary>
    /// 返回
    /// </summary>
    public void Back()
    {
        // When the previous page was the multi-window monitor, it is re-entered through
        // ToCloudPhone instead of restoring the old view instance.
        if (previousView is MultiWinMonitorView)
        {
            V.MainWindow.VM.ToCloudPhone();
            return;
        }
        // Any other previous view, including null, is put back as it was.
        V.MainWindow.VM.ContentView = previousView;
    }
}
