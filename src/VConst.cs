/*---------------- W.cs --------------------*/
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace ZalveLix
{
    /// <summary>
    /// Holds one lazily created instance per closed type T. The default Lazy mode allows a single
    /// creation under concurrent access. Any factory or constructor arguments must be supplied
    /// before the first read of Instance.
    /// </summary>
    public static class SR<T> where T : class
    {
        // 使用普通字段而不是属性，避免自动属性初始化的问题
        private static Lazy<T> _instance = new(CreateInstance);

        /// <summary>
        /// Read only inside CreateInstance, so setting it after the Lazy has produced a value has
        /// no effect.
        /// </summary>
        private static Func<T>? _instanceFactory = null;

        // 获取默认实例
        public static T Instance => _instance.Value;

        // 使用无参构造函数（需要 T 是类）
        public static T GetInstance() => Instance;

        // 支持带参数的构造
        public static T GetInstance(params object[] args)
        {
            // IsValueCreated stays false after a failed creation, but Lazy caches that exception,
            // so Instance keeps rethrowing it until Reset.
            if (_instance.IsValueCreated)
                throw new InvalidOperationException("无法按参数创建，因为实例已经被创建");

            // Arguments are captured by the closure. Activator picks a public constructor whose
            // parameter types fit them.
            _instanceFactory = () => (T)Activator.CreateInstance(typeof(T), args)!;
            return Instance;
        }

        // 配置自定义工厂方法
        public static void ConfigureFactory(Func<T> factory)
        {
            // Same guard as the args overload: once a value exists, the factory can no longer
            // change.
            if (_instance.IsValueCreated)
                throw new InvalidOperationException("无法配置工厂，因为实例已经被创建");

            _instanceFactory = factory;
        }

        // 内部创建实例的方法
        private static T CreateInstance()
        {
            // The catch below also wraps the InvalidOperationExceptions thrown here, so those
            // messages arrive nested inside a second one.
            try
            {
                // 首先尝试使用工厂方法
                if (_instanceFactory != null)
                {
                    return _instanceFactory();
                }

                // 其次尝试使用无参构造函数
                if (typeof(T).GetConstructor(Type.EmptyTypes) != null)
                {
                    // GetConstructor with EmptyTypes finds public parameterless constructors only.
                    return Activator.CreateInstance<T>();
                }

                // 如果没有默认构造函数，检查是否有构造函数参数
                var constructors = typeof(T).GetConstructors();
                if (constructors.Length > 0)
                {
                    throw new InvalidOperationException(
                        $"类型 {typeof(T).FullName} 需要构造函数参数。请使用 GetInstance(params object[] args) 方法或 ConfigureFactory() 方法。");
                }

                throw new InvalidOperationException(
                    $"无法创建类型 {typeof(T).FullName} 的实例：找不到可用的构造函数");
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"创建类型 {typeof(T).FullName} 的实例时出错：{ex.Message}", ex);
            }
        }

        // 重置实例（主要用于测试）
        public static void Reset()
        {
            // 换一个新的 Lazy，下次访问时重新创建实例
            _instance = new(CreateInstance);
        }
    }

    public class VConst
    {
        /// <summary>
        /// 产品名称  
        /// ·极速---云手机    
        /// </summary>
        public static string ProductName
        {
            get
            {
                return "极速云手机";
            }
        }
        /// <summary>
        /// 文件地址
        /// </summary>
        public static string FileServer
        {
            get
            {
                #region [ C# 正式地址 ]
                // Re-read on every access, so changing ZALVELIX_FILE_SERVER takes effect without
                // restart; the literal is used only when the variable is unset.
                string str = Environment.GetEnvironmentVariable("ZALVELIX_FILE_SERVER") ?? "http://file.cloudservice.example:8210/";
                #endregion

                return str;
            }
        }

        /// <summary>
        /// 文件服务器密钥
        /// </summary>
        public static string FileAccessKey
        {
            get
            {
                #region [ C# 正式地址 ]
                string str = "FILE_ACCESS_KEY_PLACEHOLDER";
                #endregion

                return str;
            }
        }

        public static string MaintenanceServer
        {
            get
            {
                return "http://maintenance.cloudservice.example:8080/";
            }
        }


        public const string PHONE_CODE_MSG = "验证码已发送";

        public const int PUBLIC_MODE = 0;

        /// <summary>
        /// Byte counts in powers of 1024 whatever the letter case: 20 × 1073741824 = 21474836480.
        /// Likewise 6, 5, 8 and 4 times for the lines below.
        /// </summary>
        public const long _20GB = 21474836480;
        public const long _6Gb = 6442450944;
        public const long _5GB = 5368709120;
        public const long _8GB = 8589934592;
        public const long _4GB = 4294967296;

        /// <summary>
        /// 2097152 is 2 × 1048576 and 6291456 is 6 × 1048576, both in bytes.
        /// </summary>
        public const long _1Gb = 1073741824;
        public const long _2Mb = 2097152;
        public const long _6Mb = 6291456;
    }
}
