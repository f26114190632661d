namespace ZalveLix.Models;

/// <summary>
/// 设备转移记录
/// </summary>
public class TransferRecodeModel
{
    /// <summary>
    /// 转入账号
    /// </summary>
    public string toPhone { get; set; } = "";

    /// <summary>
    /// 转移台数
    /// </summary>
    public int count { get; set; }

    public string ctime { get; set; } = "";
}
