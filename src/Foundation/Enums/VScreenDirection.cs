namespace ZalveLix.Foundation.Enums;

/// <summary>
/// 屏幕方向（保存为整数：1 竖屏，0 横屏）
/// </summary>
public enum VScreenDirection
{
    /// <summary>
    /// 横屏
    /// </summary>
    Horizontal = 0,

    /// <summary>
    /// 横屏（同 Horizontal）
    /// </summary>
    Cross = Horizontal,

    /// <summary>
    /// 竖屏
    /// </summary>
    Vertical = 1,
}
