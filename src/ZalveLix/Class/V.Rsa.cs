using System.Security.Cryptography;
using System.Text;

namespace ZalveLix
{
    public static partial class V
    {
        /// <summary>
        /// 服务端 RSA 公钥（SubjectPublicKeyInfo，Base64）
        /// </summary>
        private const string RsaPublicKey =
            "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAjz7hHLjyvgB4FSRoM4fMYdkUQqnIBEHz4b6YpHKAvuk6yXq11d8gLnrZ7jH32OrI8wZPR/Mv5572f9P3APBepUIoJo/pFIvOre7jiRGi+K4rfFYjVBJGYa9sLmJCIhmRVhWFfDiPI9rQE/2ngilqeeJVOmzOUFy8dXk60HZxpcXdUAZEa6orHBg8ybYaT6gjwl+lyKNUSkV1SU0DbfJw6UhgPrHcmg97SGuNyrd20mUuxgq5W59bs5p2qviFVWnvv1SEuo6N1oVR6Oa8ZE9Fpx+BoqBQpdQthpanAyGSFJsKMTpr6QJtuTI7xLNyRz8Xvn1ewLDYeXqFIVxd4r+KdwIDAQAB";

        /// <summary>
        /// 用服务端公钥加密密码（RSA PKCS#1，结果为 Base64）
        /// </summary>
        public static Task<string> GetRsaPassword(string password) => Task.Run(() =>
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(RsaPublicKey), out _);
            return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(password), RSAEncryptionPadding.Pkcs1));
        });
    }
}
