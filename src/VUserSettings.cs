/*
 * Persists per-install UI preferences as JSON in UserSettings.json. Load reads the file or falls
 * back to the property defaults. Save writes the whole object back. Errors in either direction are
 * logged through Serilog and never thrown to the caller.
 */
using Serilog;

namespace ZalveLix
{
    /// <summary>
    /// 用户设置（保存在 V.AppDataDir 下的 UserSettings.json）
    /// </summary>
    public class VUserSettings
    {
        /// <summary>
        /// Evaluated on every access, so the app data folder is recreated if it was deleted in
        /// between.
        /// </summary>
        private static string FilePath => Path.Combine(V.AppDataDir, "UserSettings.json");

        /// <summary>
        /// 是否已提示过窗口过多
        /// </summary>
        public bool HasShownWindowOverloadWarning { get; set; }

        /// <summary>
        /// 是否展开分组列表
        /// </summary>
        public bool IsListMoreGroup { get; set; }

        /// <summary>
        /// 云手机列表排序（PhoneItemOrder）
        /// </summary>
        public int PhoneListOrder { get; set; }

        /// <summary>
        /// 是否使用云手机自带输入法
        /// </summary>
        public bool IsNativeInputMethod { get; set; }

        /// <summary>
        /// 是否开启键位映射
        /// </summary>
        public bool IsVirtualKeyMapping { get; set; }

        /// <summary>
        /// 多窗口显示方向（VScreenDirection：1 竖屏）
        /// </summary>
        public int MultiWinScreenDirection { get; set; } = 1;

        /// <summary>
        /// 多窗口显示大小
        /// </summary>
        public string ItemViewSizeMode { get; set; } = "60%";

        /// <summary>
        /// 选择模式不再提示
        /// </summary>
        public bool MultiWinSelectModeNoTips { get; set; }

        /// <summary>
        /// 读取设置（文件不存在或损坏时取默认值）
        /// </summary>
        public static VUserSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    // A null deserialization result also falls back to defaults instead of
                    // returning null.
                    return File.ReadAllText(FilePath).Json<VUserSettings>() ?? new VUserSettings();
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "VUserSettings.Load");
            }
            // Reached when the file is missing or reading or parsing threw. The new instance
            // carries the initializer defaults: direction 1 (portrait) and size "60%".
            return new VUserSettings();
        }

        /// <summary>
        /// 保存设置
        /// </summary>
        public void Save()
        {
            try
            {
                // Overwrites the file with the full serialized object. A failure is only logged,
                // so the caller gets no signal that nothing was saved.
                File.WriteAllText(FilePath, this.Json());
            }
            catch (Exception e)
            {
                Log.Error(e, "VUserSettings.Save");
            }
        }
    }
}
