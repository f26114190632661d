/*
 * Decodes an image from a stream, re-encodes it as JPEG or PNG, then decodes the encoded bytes
 * back into a fully loaded BitmapSource; it also copies a seekable stream into a byte array.
 * Encoded is the shared final step: it saves the encoder output to a memory stream, rewinds it,
 * and decodes it with OnLoad so the pixels are read before the memory stream is disposed.
 */
using System.Windows.Media.Imaging;

namespace ZalveLix.Foundation.Extensions;

public static class StreamExtension
{
    /// <summary>
    /// 转Jpeg（强制阻塞式转换）
    /// </summary>
    public static BitmapSource AsJpeg(this Stream stream)
    {
        JpegBitmapEncoder encoder = new JpegBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(stream));
        // The result holds re-encoded pixels, so the JPEG output can differ from the source image.
        return encoder.Encoded();
    }

    /// <summary>
    /// 转Png（强制阻塞式转换）
    /// </summary>
    public static BitmapSource AsPng(this Stream stream)
    {
        PngBitmapEncoder encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(stream));
        return encoder.Encoded();
    }

    /// <summary>
    /// 编码器编出的图像（读回内存）
    /// </summary>
    private static BitmapSource Encoded(this BitmapEncoder encoder)
    {
        using var stream = new MemoryStream();
        encoder.Save(stream);
        stream.Seek(0, SeekOrigin.Begin);
        // OnLoad forces decoding now. With the default cache option the frame could read the
        // stream later, after the using block has disposed it.
        return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
    }

    /// <summary>
    /// Stream转byte[]
    /// </summary>
    public static byte[] AsBytes(this Stream stream)
    {
        // Needs a seekable stream with a known Length, and ReadExactly throws if fewer bytes
        // arrive. Rewinding before the read copies the whole stream whatever its position, and
        // rewinding after leaves it ready to read again.
        byte[] bytes = new byte[stream.Length];
        stream.Seek(0, SeekOrigin.Begin);
        stream.ReadExactly(bytes, 0, bytes.Length);
        // 设置当前流的位置为流的开始   
        stream.Seek(0, SeekOrigin.Begin);
        return bytes;
    }

    /// <summary>
    /// Stream 转Jpeg
    /// </summary>
    public static BitmapSource Jpeg(this Stream stream)
    {
        //生成位图编码器
        BitmapEncoder encoder = new JpegBitmapEncoder();

        try
        {
            // Produces the same result as AsJpeg.
            encoder.Frames.Add(BitmapFrame.Create(stream));
            return encoder.Encoded();
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
}
