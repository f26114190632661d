/*
 * NativeConfig keeps the remembered users in memory and saves them to NativeConfig.json under
 * V.AppDataDir. The first test checks that Save writes the phone numbers in a form not readable as
 * plain text and that Load replaces in-memory changes with the saved set. The second checks that
 * Add puts the newest entry first, replaces an existing phone instead of duplicating it, and keeps
 * at most ten. KeptFile snapshots a user file before a test and puts it back afterwards.
 */
using ZalveLix.Models;

namespace ZalveLix.Tests;

public class NativeConfigTests
{
    /// <summary>
    /// 139, four random digits, then the four-digit index: 11 digits, unlikely to match users
    /// already remembered.
    /// </summary>
    private static string Phone(int i) => $"139{Random.Shared.Next(1000, 9999)}{i:D4}";

    [Fact]
    public void SaveThenLoadReadsTheSameUsersFromTheEncryptedFile()
    {
        using var kept = new KeptFile(Path.Combine(V.AppDataDir, "NativeConfig.json"));
        // The current user is noted so it can be set back at the end.
        var user = NativeConfig.GetUser()?.phoneNumber;
        string a = Phone(1), b = Phone(2), c = Phone(3);
        NativeConfig.Add(new UserModel { phoneNumber = a, token = "ta" });
        NativeConfig.Add(new UserModel { phoneNumber = b, token = "tb" });
        NativeConfig.SetUser(b);
        NativeConfig.Save();

        string text = File.ReadAllText(Path.Combine(V.AppDataDir, "NativeConfig.json"));
        Assert.DoesNotContain(b, text);

        NativeConfig.Add(new UserModel { phoneNumber = c });
        NativeConfig.Remove(a);
        // Load drops what changed since Save: c vanishes and the removed a comes back with token
        // "ta".
        NativeConfig.Load();

        Assert.Equal("ta", NativeConfig.Get(a)?.token);
        Assert.Null(NativeConfig.Get(c));
        Assert.Equal(b, NativeConfig.GetFirst()?.phoneNumber);
        Assert.Equal("tb", NativeConfig.GetUser()?.token);
        NativeConfig.SetUser(user!);
    }

    [Fact]
    public void AddKeepsOneEntryPerPhoneFirstAndAtMostTen()
    {
        var phones = Enumerable.Range(0, 11).Select(Phone).ToList();
        phones.ForEach(p => NativeConfig.Add(new UserModel { phoneNumber = p }));
        // Eleven adds leave ten entries; the oldest, phones[0], is dropped and phones[1] becomes
        // the last.
        Assert.Equal(10, NativeConfig.Enumerables().Count());
        Assert.Null(NativeConfig.Get(phones[0]));
        Assert.Equal(phones[1], NativeConfig.GetLast()?.phoneNumber);

        // Re-adding phones[5] moves it to the front with the new token, without a second entry and
        // without changing the count.
        NativeConfig.Add(new UserModel { phoneNumber = phones[5], token = "new" });
        Assert.Equal(phones[5], NativeConfig.GetFirst()?.phoneNumber);
        Assert.Equal("new", NativeConfig.GetFirst()?.token);
        Assert.Single(NativeConfig.Enumerables(), x => x.phoneNumber == phones[5]);
        Assert.Equal(10, NativeConfig.Enumerables().Count());

        Assert.True(NativeConfig.Remove(phones[5]));
        // Remove reports whether the phone was found.
        Assert.False(NativeConfig.Remove("10000000000"));
    }
}

/// <summary>
/// 测试前记下用户的数据文件（没有也记下），结束时原样放回：测试不改用户自己的数据
/// </summary>
public sealed class KeptFile(string path) : IDisposable
{
    /// <summary>
    /// Read at construction, before the test touches the file; null means no file existed, so
    /// Dispose deletes whatever the test created.
    /// </summary>
    private readonly byte[]? saved = File.Exists(path) ? File.ReadAllBytes(path) : null;

    public void Dispose()
    {
        if (saved == null) File.Delete(path);
        else File.WriteAllBytes(path, saved);
    }
}
