/*
 * Static access to one SQLite file per user data folder. Each access reads the Db property, which
 * reopens the connection when the folder path has changed and then forgets which tables were
 * created. For<T> creates a model's table once per connection before returning the connection, and
 * every typed method goes through it. Raw SQL uses Db directly.
 */
using System.Collections.Concurrent;
using Serilog;
using SQLite;

namespace ZalveLix.Foundation;

/// <summary>
/// 本地 SQLite（当前账号数据目录下的 zalvelix.db）
/// </summary>
public static class VSQLite
{
    private static readonly object Sync = new();
    private static SQLiteConnection? db;
    /// <summary>
    /// Types whose CreateTable already ran on the current connection; cleared whenever the
    /// connection is replaced.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, bool> Tables = new();

    /// <summary>
    /// 当前账号的连接（切换账号后重新打开）
    /// </summary>
    private static SQLiteConnection Db
    {
        get
        {
            var path = Path.Combine(V.UserDataDir, "zalvelix.db");
            lock (Sync)
            {
                // Compares the stored path with the current one, so a changed user data folder
                // closes the old file and opens the new one on the next access.
                if (db?.DatabasePath != path)
                {
                    db?.Close();
                    db = new SQLiteConnection(path);
                    Tables.Clear();
                }
                return db;
            }
        }
    }

    private static SQLiteConnection For<T>() where T : new()
    {
        var conn = Db;
        lock (Sync)
        {
            // TryAdd returns true only the first time a type is seen, so CreateTable runs once per
            // type per connection.
            if (Tables.TryAdd(typeof(T), true)) conn.CreateTable<T>();
        }
        return conn;
    }

    /// <summary>
    /// 建表（已存在则补齐列）
    /// </summary>
    public static void CreateTable<T>() where T : new() => For<T>();

    /// <summary>
    /// 查询全部
    /// </summary>
    public static List<T> Select<T>() where T : new() => For<T>().Table<T>().ToList();

    /// <summary>
    /// 按主键查询
    /// </summary>
    public static T? Select<T, TKey>(TKey key) where T : new() where TKey : notnull => For<T>().Find<T>(key);

    /// <summary>
    /// 按主键查询
    /// </summary>
    public static Task<T?> SelectByPrimaryKeyAsync<T>(object key) where T : new() =>
        Task.Run(() => (T?)For<T>().Find<T>(key));

    /// <summary>
    /// 写入（主键已存在则覆盖）
    /// </summary>
    public static int Insert<T>(T item) where T : new() => For<T>().InsertOrReplace(item);

    /// <summary>
    /// 写入（主键已存在则保留原有记录）
    /// </summary>
    public static int InsertNew<T>(T item) where T : new() => For<T>().Insert(item, "OR IGNORE");

    /// <summary>
    /// 写入（主键已存在则覆盖）
    /// </summary>
    public static Task<int> InsertAsync<T>(T item) where T : new() => Task.Run(() => Insert(item));

    /// <summary>
    /// 执行 SQL（出错记日志并返回 -1）
    /// </summary>
    public static Task<int> ExecuteNonQueryAsync(string sql) => Task.Run(() =>
    {
        try
        {
            return Db.Execute(sql);
        }
        catch (SQLiteException e)
        {
            // Only SQLiteException is caught. Any other exception faults the returned task.
            Log.Error(e, "VSQLite {0}", sql);
            return -1;
        }
    });
}
