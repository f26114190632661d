/*
 * Shows which cloud phones the authorization page targets, using the one-shot static DefaultId.
 */
using System.Windows.Controls;

namespace ZalveLix.Pages.CloudPhone;

/// <summary>
/// 设备授权（授权服务本程序不重建）
/// </summary>
public partial class Auth : UserControl
{
    /// <summary>
    /// 打开时默认选中的云机 ID（单台授权时设置，打开后清除）
    /// </summary>
    public static long? DefaultId { get; set; }

    public Auth()
    {
        InitializeComponent();
        Device.Text = DefaultId is { } id ? $"授权云机：{id}" : "授权所选云机";
        // Cleared right after use, so a later opening without a set id shows the selected phones.
        DefaultId = null;
    }
}
