using Microsoft.AspNetCore.Builder;
using ZalveLix.Business;
using ZalveLix.Stubs.CloudServer;
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Tests;

/// <summary>
/// The upload dialog's upload against the stand-in, which ZALVELIX_FILE_SERVER points at
/// </summary>
public class FileUploadTests : IAsyncLifetime
{
    private WebApplication server = null!;

    public async Task InitializeAsync()
    {
        (server, ApiUri.Base) = await CloudServer.StartAsync();
        Environment.SetEnvironmentVariable("ZALVELIX_FILE_SERVER", ApiUri.Base);
    }

    public async Task DisposeAsync() => await server.DisposeAsync();

    [Fact]
    public async Task AnUploadedFileJoinsTheFileRecordsAndARefusedOneDoesNot()
    {
        // A fresh temporary folder per run, so the file names cannot clash with earlier runs.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var uploaded = new FileUploadItemViewModel(Path.Combine(dir, "upload.apk"));
        var refused = new FileUploadItemViewModel(Path.Combine(dir, "empty.txt"));
        await File.WriteAllBytesAsync(uploaded.FilePath, new byte[300_000]);
        await File.WriteAllBytesAsync(refused.FilePath, []);

        await uploaded.Upload();
        await refused.Upload();

        Assert.Equal((true, 100, "上传成功"), (uploaded.IsSuccess, uploaded.Progress, uploaded.State));
        Assert.Equal((false, "上传失败：文件为空"), (refused.IsSuccess, refused.State));
        var apks = (await VLogic.GetPhoneFileRecords(1, 1, 500))!.As()!.list;
        Assert.Contains(apks, f => f.fileName == "upload.apk" && f.suffix == ".apk");
        // The refused file is not an APK, so it is looked for among the records fetched with 0
        // instead of 1.
        Assert.DoesNotContain((await VLogic.GetPhoneFileRecords(0, 1, 500))!.As()!.list, f => f.fileName == "empty.txt");
        Directory.Delete(dir, true);
    }
}
