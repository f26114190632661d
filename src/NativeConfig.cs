/*---------------- NativeConfig.cs --------------------*/
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ZalveLix.Common;
using ZalveLix.Models;

namespace ZalveLix
{
    /// <summary>
    /// Keeps one static NativeConfigJson in memory for the whole process. Every Add or Remove
    /// changes only that copy; Save must be called to persist it. Load replaces it only when the
    /// file decrypts and parses.
    /// </summary>
    public class NativeConfig
    {
        private static readonly string jsonPath = "NativeConfig.json";
        /// <summary>
        /// Resolved once, when the type initializes, under V.AppDataDir.
        /// </summary>
        private static readonly string configPath = Path.Combine(V.AppDataDir, jsonPath);
        /// <summary>
        /// Base64 text; Save converts it with Convert.FromBase64String, while Load passes the
        /// string form to VAES.
        /// </summary>
        private static readonly string Key = $"ewetHDZRMKFVKn8BsAS3EquZPy9jqGwWFroHdzqEfKw=";
        private static readonly string Iv = $"bKZWAFCkwI6r03S44QwHZg==";
        private static NativeConfigJson Native = new NativeConfigJson();

        #region [ 外部公开 ]
        public static ZalveLix.Models.UserModel GetUser()
        {
            // Get matches against phoneNumber, so UserName is looked up as a phone number.
            return NativeConfig.Get(NativeConfig.Native.UserName);
        }

        public static void SetUser(string userName)
        {
            NativeConfig.Native.UserName = userName;
        }

        public static IEnumerable<UserModel> Enumerables()
        {
            // Returns the live list rather than a snapshot, so a later Add or Remove during
            // enumeration makes the enumerator throw InvalidOperationException.
            return Native.Users;
        }

        public static void Load()
        {
            if (File.Exists(configPath))
            {
                string text = File.ReadAllText(configPath);
                // NUL characters are stripped from the file text before decryption.
                string data = VAES.AesDecrypt(text.Replace("\0", ""), Key, Iv, CipherMode.ECB, PaddingMode.PKCS7);
                // An empty or whitespace result leaves the current in-memory config untouched.
                if (string.IsNullOrWhiteSpace(data)) return;
                var config = data.Json<NativeConfigJson>();
                if (config != null)
                {
                    // Only a non-null parse result replaces Native; otherwise the previous users
                    // stay.
                    Native = config;
                }
            }
        }

        public static void Save()
        {
            try
            {
                string json = Native.ToJson();
                var encrypted = VAES.AesEncrypt(json, Convert.FromBase64String(Key), Convert.FromBase64String(Iv), CipherMode.ECB, PaddingMode.PKCS7);
                File.WriteAllText(configPath, encrypted);
            }
            catch (UnauthorizedAccessException)
            {
                // Resets attributes such as ReadOnly to Normal and retries the write once; if that
                // write fails too, the exception propagates.
                File.SetAttributes(configPath, FileAttributes.Normal);
                string json = Native.ToJson();
                var encrypted = VAES.AesEncrypt(json, Convert.FromBase64String(Key), Convert.FromBase64String(Iv), CipherMode.ECB, PaddingMode.PKCS7);
                File.WriteAllText(configPath, encrypted);
            }
        }

        public static void Add(UserModel item)
        {
            if (Native != null)
            {
                // Matching by phoneNumber keeps at most one entry per number.
                var usr = Native.Users.FirstOrDefault(x => x.phoneNumber == item.phoneNumber);

                if (usr != null)
                {
                    Native.Users.Remove(usr);
                }

                // Newest entry goes to index 0, so GetFirst returns the most recently added user.
                Native.Users.Insert(0, item);

                // Caps the list. With 10 users, adding a new number makes 11, and RemoveLast drops
                // the oldest, leaving 10. It removes only one per call, so a loaded list above 11
                // shrinks by one per Add.
                RemoveLast();
            }
        }

        public static bool Remove(string phoneNumber)
        {
            if (Native.Users != null && Native.Users.Count > 0)
            {
                var usr = Native.Users.FirstOrDefault(x => x.phoneNumber == phoneNumber);
                if (usr != null)
                {
                    Native.Users.Remove(usr);
                    return true;
                }
            }
            return false;
        }

        public static bool RemoveFirst()
        {
            // Acts only when exactly three users are stored; any other count returns false without
            // change.
            if (Native.Users != null && Native.Users.Count == 3)
            {
                Native.Users.RemoveAt(0);
                return true;
            }
            return false;
        }

        public static bool RemoveLast()
        {
            if (Native.Users != null && Native.Users.Count > 10)
            {
                Native.Users.RemoveAt(Native.Users.Count - 1);
                return true;
            }
            return false;
        }

        public static UserModel? Get(string name)
        {
            if (Native.Users != null && Native.Users.Count > 0)
            {
                return Native.Users.FirstOrDefault(x => x.phoneNumber == name);
            }
            return null;
        }

        public static UserModel? GetFirst()
        {
            if (Native.Users != null && Native.Users.Count > 0)
            {
                return Native.Users.FirstOrDefault();
            }
            return null;
        }

        public static UserModel? GetLast()
        {
            if (Native.Users != null && Native.Users.Count > 0)
            {
                return Native.Users.LastOrDefault();
            }
            return null;
        }

        public static bool IsCount()
        {
            // True whenever the list exists and holds at least one user.
            return Native.Users != null
                && Native.Users.Count > 0
                && Native.Users.Count > 0;
        }
        #endregion

        #region [ 嵌套类 ]
        /// <summary>
        /// Serialized shape of the config file. Users starts as an empty list, but a parsed file
        /// can still set it to null, which the Count checks guard against.
        /// </summary>
        private class NativeConfigJson
        {
            public string? UserName { get; set; }
            public List<UserModel> Users { get; set; } = new List<UserModel>();
        }
        #endregion
    }
}
