/*
 * Lets the user pick local files and uploads them one at a time to the file server with per-file
 * progress. ChooseFiles adds an item per chosen file to Files, then awaits each item's Upload in
 * order. Upload calls the static UploadAsync, which posts a multipart form whose file part is
 * streamed by ProgressContent in 80 KB chunks, reporting percent sent into the item's Progress.
 * UploadAsync returns null on HTTP errors or exceptions, and the item turns that into a failed
 * state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using Serilog;
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Http;
using ZalveLix.Business;
using ZalveLix.Models;
using ZalveLix.Views;
using ZalveLix.Views.CloudPhone;

namespace ZalveLix.ViewModels.CloudPhone;

/// <summary>
/// 上传文件ViewModel
/// </summary>
public partial class FileUploadViewModel : ViewModelBase
{
    /// <summary>
    /// One client shared by all uploads; the infinite timeout replaces HttpClient's default
    /// 100-second limit, so large files aren't cut off and only the token can abort.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// 本次选择的上传文件
    /// </summary>
    public ObservableCollection<FileUploadItemViewModel> Files { get; } = [];

    /// <summary>
    /// 选择本地文件并逐个上传
    /// </summary>
    public async void ChooseFiles()
    {
        var dialog = new OpenFileDialog { Multiselect = true, Title = "选择上传文件" };
        if (dialog.ShowDialog(VDialogPageView.Get(View)) != true)
        {
            return;
        }

        var items = dialog.FileNames.Select(x => new FileUploadItemViewModel(x)).ToList();
        // All items are listed before any upload starts, so every chosen file appears as waiting
        // at once.
        items.ForEach(Files.Add);
        // Uploads run one after another; UploadAsync catches its own exceptions, so a failed file
        // only sets that item's state and the loop continues.
        foreach (var item in items)
        {
            await item.Upload();
        }
    }

    /// <summary>
    /// 上传规则
    /// </summary>
    public void ShowRules()
    {
        VDialogPageView.ShowDialog(VDialogPageView.Get(View), new FileRulesDescView());
    }

    public void Close()
    {
        VDialogPageView.Get(View)?.Close();
    }

    /// <summary>
    /// 上传一个文件到文件服务器（progress 为 0-100），成功后出现在文件记录中
    /// </summary>
    public static async Task<ApiResult<FileUploadInfoModel>?> UploadAsync(string path, Action<int> progress, CancellationToken token = default)
    {
        try
        {
            using var form = new MultipartFormDataContent();
            // The form field is named file, and the file name sent is the local name without its
            // directory.
            form.Add(new ProgressContent(path, progress), "file", Path.GetFileName(path));
            // TrimEnd avoids a double slash when the configured server address ends with one.
            using var request = new HttpRequestMessage(HttpMethod.Post, VConst.FileServer.TrimEnd('/') + "/file/upload") { Content = form };
            request.Headers.Add("AccessKey", VConst.FileAccessKey);
            request.Headers.Authorization = V.AuthorizationHeader;
            using var response = await Client.SendAsync(request, token);
            // The body is read before the status check so the error text can be logged with the
            // status code.
            var text = await response.Content.ReadAsStringAsync(token);
            if (!response.IsSuccessStatusCode)
            {
                Log.Error("上传文件 {0} -> {1} {2}", path, (int)response.StatusCode, text);
                return null;
            }
            // HTTP success still yields a result whose IsSuccess the caller checks, since the
            // server can report failure in the body.
            return text.Json<ApiResult<FileUploadInfoModel>>();
        }
        catch (Exception e)
        {
            Log.Error(e, "上传文件 {0}", path);
            return null;
        }
    }

    /// <summary>
    /// 分块写出文件并报告进度
    /// </summary>
    private sealed class ProgressContent(string path, Action<int> progress) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            await using var file = File.OpenRead(path);
            var buffer = new byte[81920];
            long sent = 0;
            int read;
            while ((read = await file.ReadAsync(buffer)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read));
                sent += read;
                // The multiplication is done in long; e.g. 163840 of 327680 bytes sent gives 50.
                // An empty file never enters the loop, so no progress is reported for it.
                progress((int)(sent * 100 / file.Length));
            }
        }

        /// <summary>
        /// Reporting the file size lets the multipart form compute a total Content-Length instead
        /// of sending the body chunked.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = new FileInfo(path).Length;
            return true;
        }
    }
}

/// <summary>
/// 单个上传文件：进度与结果
/// </summary>
public partial class FileUploadItemViewModel : ViewModelBase
{
    public string FilePath { get; }

    public string FileName => Path.GetFileName(FilePath);

    [ObservableProperty]
    private int progress;

    [ObservableProperty]
    private string state = "等待上传";

    /// <summary>
    /// 是否上传成功（未完成为 null）
    /// </summary>
    [ObservableProperty]
    private bool? isSuccess;

    public FileUploadItemViewModel(string filePath)
    {
        FilePath = filePath;
    }

    /// <summary>
    /// 上传
    /// </summary>
    public async Task Upload()
    {
        State = "上传中";
        var res = await FileUploadViewModel.UploadAsync(FilePath, x => Progress = x);
        // A null result from an HTTP error or exception counts as failure, the same as a server
        // result with IsSuccess false.
        IsSuccess = res?.IsSuccess == true;
        // On failure the server msg, when present, is appended after a colon; otherwise the state
        // is just the plain failure text.
        State = IsSuccess == true ? "上传成功" : "上传失败" + (string.IsNullOrEmpty(res?.msg) ? "" : "：" + res.msg);
    }
}
