/*
 * A checkable file list item, built either from an uploaded file or from a push record.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZalveLix.Models;

namespace ZalveLix.ViewModels.CloudPhone;

/// <summary>
/// 文件列表项（已上传的文件，或一条推送记录）
/// </summary>
public partial class FileItemViewModel : ViewModelBase
{
    /// <summary>
    /// 文件
    /// </summary>
    public FileUploadInfoModel Info { get; }

    /// <summary>
    /// 推送记录（推送进度列表中才有）
    /// </summary>
    public FilePushRecordModel? Record { get; }

    [ObservableProperty]
    private bool isChecked;

    public FileItemViewModel(FileUploadInfoModel info)
    {
        Info = info;
    }

    public FileItemViewModel(FilePushRecordModel record)
    {
        Record = record;
        // A push record has no uploaded-file object, so one is built from its file id and name;
        // suffix stays empty.
        Info = new FileUploadInfoModel { id = record.userFileId, fileName = record.fileName };
    }
}
