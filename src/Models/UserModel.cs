namespace ZalveLix.Models;

/// <summary>
/// 本机记住的账号
/// </summary>
public class UserModel
{
    /// <summary>
    /// 手机号
    /// </summary>
    public string phoneNumber { get; set; } = "";

    /// <summary>
    /// 登录令牌
    /// </summary>
    public string token { get; set; } = "";
}
