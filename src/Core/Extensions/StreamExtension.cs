using System.Windows.Media.Imaging;

namespace ZalveLix.Foundation.Extensions;

public static class StreamExtension
{
    /// <summary>
    /// 转Jpeg（强制阻塞式转换）
    /// </summary>
    public static BitmapSource AsJpeg(this Stream bitmapImage)
    {
        JpegBitmapEncoder encoder = new JpegBitmapEncoder();
        BitmapFrame img = BitmapFrame.Create(bitmapImage);
        encoder.Frames.Add(img);
        return encoder.Frames[0];
    }

    /// <summary>
    /// 转Png（强制阻塞式转换）
    /// </summary>
    public static BitmapSource AsPng(this Stream bitmapImage)
    {
        PngBitmapEncoder encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmapImage));
        return encoder.Frames[0];
    }

    /// <summary>
    /// Stream转byte[]
    /// </summary>
    public static byte[] AsBytes(this Stream stream)
    {
        byte[] bytes = new byte[stream.Length];
        stream.Read(bytes, 0, bytes.Length);
        // 设置当前流的位置为流的开始   
        stream.Seek(0, SeekOrigin.Begin);
        return bytes;
    }

    /// <summary>
    /// Stream 转Jpeg
    /// </summary>
    public static BitmapSource Jpeg(this Stream bitmapImage)
    {
        //生成位图编码器
        BitmapEncoder encoder = new JpegBitmapEncoder();

        try
        {
            encoder.Frames.Add(BitmapFrame.Create(bitmapImage));
            return encoder.Frames[0];
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
}
