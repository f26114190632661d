/*
 * Encrypts a password with the embedded server RSA public key on a thread-pool thread and returns
 * the ciphertext as Base64.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZalveLix
{
    public static partial class V
    {
        /// <summary>
        /// 服务端 RSA 公钥（SubjectPublicKeyInfo，Base64）；生产公钥此处未知，这是替身服务（seed.json 的私钥）的公钥
        /// </summary>
        private const string RsaPublicKey =
            "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAtritAiTWbZKXQaUeB9NY/zshblKveqK777ob6+fV5K+L9tYgYAXc+p7LkESH3XVJXcsb2Chpj3m6aY/sUYVljESezAGeVr99QHVK+Cqdx4rIQOIDF8bCxYONAsqW/G06oDpvE/USKfegHSAbF4Eqp7xGkrGZYudFml8AjyRthT5vA15vIjMbDMxOR1qNPw3OY2X4ekyYwHBKgvZYb3bMUS+4lXF0IGc34HM0LpA3ISLlCDoUVjMd2V4YoPSzPv7fR6aIq/raQ08yH1WEc6IJWhcXjA9vacokkrMhe4LM9z1zDNzf3Fvw9vSSEGz/5NcMWNLK0suqbsIBTQ+n5jFz2wIDAQAB";

        /// <summary>
        /// 用服务端公钥加密密码（RSA PKCS#1，结果为 Base64）
        /// </summary>
        public static Task<string> GetRsaPassword(string password) => Task.Run(() =>
        {
            using var rsa = RSA.Create();
            // The constant is DER-encoded SubjectPublicKeyInfo in Base64; each call builds and
            // disposes its own RSA instance.
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(RsaPublicKey), out _);
            // PKCS#1 v1.5 padding is randomised, so the same password gives different output each
            // call; the UTF-8 bytes must be at most the modulus length minus 11, or Encrypt
            // throws.
            return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(password), RSAEncryptionPadding.Pkcs1));
        });
    }
}
