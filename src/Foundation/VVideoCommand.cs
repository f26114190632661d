/*
 * Writes a screenshot frame received as bytes to a PNG file under the temp folder. Every failure
 * is logged and swallowed, so the caller never sees an exception.
 */
using Serilog;

namespace ZalveLix.Foundation;

/// <summary>
/// 业务通道二进制指令的解析
/// </summary>
public static class VVideoCommand
{
    /// <summary>
    /// 保存业务通道回传的截图帧：第 1 字节为标志，第 2 字节为类型（10 截图），其后为图片数据；
    /// 存到系统临时目录 cutscreen/{设备名}.png（重名自动改名）
    /// </summary>
    public static void SaveScreenShot(ArraySegment<byte> data, string diskName, string taskId)
    {
        // A frame needs at least three bytes because bytes 0 and 1 are the header. A two-byte
        // frame with type 10 carries no image and is rejected.
        if (data.Count <= 2 || data[1] != 10)
        {
            Log.Warning("截图帧无效 {0} 任务={1} 长度={2}", diskName, taskId, data.Count);
            return;
        }

        try
        {
            var folder = Path.Combine(Path.GetTempPath(), "cutscreen");
            Directory.CreateDirectory(folder);
            // Invalid file name characters are dropped, so a name such as "a:b" becomes "ab".
            var fileName = string.Concat(diskName.Split(Path.GetInvalidFileNameChars()));
            var path = V.FileRename(Path.Combine(folder, $"{fileName}.png"));
            // The two header bytes are skipped and the rest is written unchanged.
            File.WriteAllBytes(path, data.AsSpan(2).ToArray());
            Log.Information("截图已保存 {0} 任务={1} {2}", diskName, taskId, path);
        }
        catch (Exception e)
        {
            Log.Error(e, "保存截图失败 {0}", diskName);
        }
    }
}
