/*
 * Formats a byte array as uppercase two-digit hex pairs joined by colons, so {0x0A, 0xFF} becomes
 * "0A:FF" and an empty array gives "".
 */
using System.Text;

namespace ZalveLix.Foundation.Extensions;

public static class ByteArrayExtension
{
    /// <summary>
    /// 转字符串
    /// </summary>
    public static string ToMacAddress(this byte[] macBytes)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < macBytes.Length; i++)
        {
            sb.Append(macBytes[i].ToString("X2"));
            if (i != macBytes.Length - 1)
            {
                sb.Append(":");
            }
        }
        return sb.ToString();
    }

}
