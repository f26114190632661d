/*
 * Builds every service endpoint URL by appending a relative path to one shared root address. The
 * root comes from the ZALVELIX_API environment variable when the class is first used, and falls
 * back to the built-in production address when that variable is missing. The root is normalized to
 * end with a slash. Each endpoint property is computed again on every read, so assigning Base
 * later redirects all following URLs without changing any endpoint member.
 */
namespace ZalveLix;

/// <summary>
/// 服务端接口地址（根地址取环境变量 ZALVELIX_API，未设置时为正式地址）
/// </summary>
public static class ApiUri
{
    private const string Production = "https://api.cloudservice.example/";

    /// <summary>
    /// The variable is read only once, so changing it afterwards has no effect and only setting
    /// Base does. The ?? operator replaces only null, so a variable set to an empty value is still
    /// used and normalizes to "/".
    /// </summary>
    private static string _base = Normalize(Environment.GetEnvironmentVariable("ZALVELIX_API") ?? Production);

    /// <summary>
    /// 根地址（以 / 结尾）
    /// </summary>
    public static string Base
    {
        get => _base;
        // Setting Base runs the same normalization, so a value ending in "/api" becomes
        // ".../api/". Endpoints then read ".../api/cloudPhone/list" rather than
        // ".../apicloudPhone/list".
        set => _base = Normalize(value);
    }

    /// <summary>
    /// A slash is added only when one is missing, so a value that already ends in "/" or "//" is
    /// kept unchanged. A null url throws at EndsWith.
    /// </summary>
    private static string Normalize(string url) => url.EndsWith('/') ? url : url + "/";

    // 云机
    public static string CloudPhoneListAll => Base + "cloudPhone/list";
    public static string CommonUserCard => Base + "cloudPhone/commonUserCard";
    public static string PhoneObj => Base + "cloudPhone/get";
    public static string Rbd2 => Base + "cloudPhone/connect";
    public static string UserCardStatusList => Base + "cloudPhone/statusCount";
    public static string UpdateDiskNameList => Base + "cloudPhone/rename";
    public static string Reboot => Base + "cloudPhone/reboot";
    public static string RestoreFactory => Base + "cloudPhone/restoreFactory";
    public static string ChangePhone => Base + "cloudPhone/changePhone";
    public static string GetResidueTime => Base + "cloudPhone/residueTime";
    public static string DownlineTime => Base + "cloudPhone/downlineTime";
    public static string WebRtcNetworkAnalysis => Base + "cloudPhone/webrtcNetworkAnalysis";
    public static string PaaSNetworkAnalysis => Base + "cloudPhone/paasNetworkAnalysis";
    public static string ReportCardLinkLog => Base + "cloudPhone/cardLinkLog";

    // 分组
    public static string GroupList => Base + "group/list";
    public static string GroupAdd => Base + "group/add";
    public static string GroupRename => Base + "group/rename";
    public static string GroupMove => Base + "group/move";
    public static string GroupDelete => Base + "group/delete";

    // 应用与文件
    public static string ClientBatchOperationApp => Base + "app/batchOperate";
    public static string PhoneFileRecords => Base + "file/list";
    public static string CardPushFile => Base + "file/push";
    public static string FilePushRecord => Base + "file/pushRecord";

    // 转移
    public static string TransferOperate => Base + "transfer/operate";
    public static string TransferRecode => Base + "transfer/records";

    // 套餐与更换设备
    public static string MealList => Base + "meal/list";
    public static string PhoneMealBatchSwitch => Base + "meal/batchSwitch";
    public static string ChangePackageList => Base + "meal/changePackageList";
    public static string SelectReplaceCloud => Base + "cloudPhone/replace";
    public static string DeviceChangeRetry => Base + "cloudPhone/replaceRetry";
    public static string DeviceChangeCancel => Base + "cloudPhone/replaceCancel";

    // 群控
    public static string MultiControlStart => Base + "multiControl/start";
    public static string MultiControlStop => Base + "multiControl/stop";
    public static string MultiControlAdd => Base + "multiControl/add";
    public static string MultiControlChangeMaster => Base + "multiControl/changeMaster";

    // 系统
    public static string ServerSystemTime => Base + "system/time";
    public static string Agreement => Base + "system/agreement";
}
