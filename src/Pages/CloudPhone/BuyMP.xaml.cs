/*
 * Hosts the buy page and shows the plan type and Android version of the phone it was opened from,
 * if any.
 */
using System.Windows.Controls;

namespace ZalveLix.Pages.CloudPhone;

/// <summary>
/// 购买云手机（计费页面，本程序不重建）
/// </summary>
public partial class BuyMP : UserControl
{
    /// <summary>
    /// 来源云手机的套餐类型
    /// </summary>
    public string? FromPhoneType { get; init; }

    /// <summary>
    /// 来源云手机的安卓版本
    /// </summary>
    public string? FromAndroidVersion { get; init; }

    public BuyMP()
    {
        InitializeComponent();
        // The init properties are set by an object initializer after the constructor runs, so the
        // text is built on Loaded, when their values are present.
        Loaded += (_, _) => From.Text = string.IsNullOrEmpty(FromPhoneType) ? "" : $"套餐类型：{FromPhoneType}  安卓{FromAndroidVersion}";
    }
}
