/*
 * AES helpers that carry ciphertext as Base64 text and plaintext as UTF-8. Encryption takes raw
 * key and IV bytes. Decryption takes the key and IV as Base64 strings and decodes them first. Both
 * build the cipher through Create.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZalveLix.Common;

/// <summary>
/// AES 加解密（密文为 Base64 文本）
/// </summary>
public static class VAES
{
    public static string AesEncrypt(string text, byte[] key, byte[]? iv, CipherMode mode, PaddingMode padding)
    {
        using var aes = Create(key, iv, mode, padding);
        byte[] data = Encoding.UTF8.GetBytes(text);
        using var encryptor = aes.CreateEncryptor();
        return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
    }

    /// <summary>
    /// Unlike AesEncrypt, this method needs a non-null IV string, because the IV is Base64-decoded
    /// before Create sees it.
    /// </summary>
    public static string AesDecrypt(string text, string key, string iv, CipherMode mode, PaddingMode padding)
    {
        using var aes = Create(Convert.FromBase64String(key), Convert.FromBase64String(iv), mode, padding);
        byte[] data = Convert.FromBase64String(text);
        using var decryptor = aes.CreateDecryptor();
        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
    }

    private static Aes Create(byte[] key, byte[]? iv, CipherMode mode, PaddingMode padding)
    {
        var aes = Aes.Create();
        aes.Key = key;
        if (iv != null) aes.IV = iv; // ECB 不用 IV
        aes.Mode = mode;
        aes.Padding = padding;
        return aes;
    }
}
