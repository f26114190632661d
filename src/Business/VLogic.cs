/*
 * Wraps each cloud phone service endpoint in a typed async call. Every method builds either a
 * query-string URL from ApiUri or an anonymous-object body, and sends it through the private Get
 * or Post helpers. Those helpers attach V.AuthorizationHeader and deserialize the JSON reply into
 * an ApiResult type. Network failures, error status codes and unparsable replies all reach the
 * caller as null instead of exceptions. A few methods unwrap data themselves and return null
 * whenever status is not 0. The meal list reply is kept in one static field that all callers
 * share.
 */
using ZalveLix.Models;

namespace ZalveLix.Business;

/// <summary>
/// 云手机服务接口（服务不可达时返回 null）
/// </summary>
public static class VLogic
{
    /// <summary>
    /// Http.GetAsync&lt;T&gt; already turns a failed request or an unparsable body into null.
    /// V.AuthorizationHeader is evaluated on each call, so a changed value applies from the next
    /// request.
    /// </summary>
    private static async ValueTask<T?> Get<T>(string url) where T : ApiResult =>
        await Http.GetAsync<T>(url, V.AuthorizationHeader);

    /// <summary>
    /// The body is serialized with the shared JsonExtends options, so anonymous member names become
    /// JSON keys exactly as written; for example, new { ids } is sent as {"ids":[...]}. A null
    /// reply string makes Json&lt;T&gt; return default, so a failed POST gives null instead of
    /// throwing.
    /// </summary>
    private static async ValueTask<T?> Post<T>(string url, object body) where T : ApiResult =>
        (await Http.PostAsync(url, body.Json(), V.AuthorizationHeader)).Json<T>();

    #region 云机

    /// <summary>
    /// 全部云机
    /// </summary>
    public static ValueTask<ApiResult<DataEx<CloudPhoneModel>>?> GetCloudPhoneListAll() =>
        Get<ApiResult<DataEx<CloudPhoneModel>>>(ApiUri.CloudPhoneListAll);

    /// <summary>
    /// 可转移的云机（自己的云机）
    /// </summary>
    public static ValueTask<ApiResult<List<CloudPhoneModel>>?> GetCommonUserCard() =>
        Get<ApiResult<List<CloudPhoneModel>>>(ApiUri.CommonUserCard);

    /// <summary>
    /// 单台云机详情
    /// </summary>
    public static ValueTask<ApiResult<CloudPhoneModel>?> GetPhoneObj(long id) =>
        Get<ApiResult<CloudPhoneModel>>($"{ApiUri.PhoneObj}?id={id}");

    /// <summary>
    /// 云机挂载：取连接地址、端口与令牌
    /// </summary>
    public static ValueTask<ApiResult<CloudPhoneModel>?> GetRbd2(long id) =>
        Get<ApiResult<CloudPhoneModel>>($"{ApiUri.Rbd2}?id={id}");

    /// <summary>
    /// 即将到期、维护、故障数量（dueNumber / maintenanceNumber / faultNumber）
    /// </summary>
    public static ValueTask<ApiResult?> GetUserCardStatusList() =>
        Get<ApiResult>(ApiUri.UserCardStatusList);

    /// <summary>
    /// 批量修改设备名称
    /// </summary>
    public static ValueTask<ApiResult?> UpdateDiskNameList(IEnumerable<(long id, string diskName)> names) =>
        Post<ApiResult>(ApiUri.UpdateDiskNameList, names.Select(x => new { x.id, x.diskName }).ToList());

    /// <summary>
    /// 重启
    /// </summary>
    public static ValueTask<ApiResult?> Reboot(long[] ids) =>
        Post<ApiResult>(ApiUri.Reboot, new { ids });

    /// <summary>
    /// 恢复出厂
    /// </summary>
    public static ValueTask<ApiResult?> RestoreFactory(long[] ids) =>
        Post<ApiResult>(ApiUri.RestoreFactory, new { ids });

    /// <summary>
    /// WebRTC 网络分析
    /// </summary>
    public static ValueTask<ApiResult<WebRtcNetAnalysisModel>?> WebRtcNetworkAnalysisNew(CloudPhoneModel phone) =>
        Post<ApiResult<WebRtcNetAnalysisModel>>(ApiUri.WebRtcNetworkAnalysis,
            new { phone.id, phone.resourceId, phone.webrtcNetworkAnalysis, phone.webrtcSignalOuter });

    /// <summary>
    /// PaaS 网络分析，返回 ICE 服务地址
    /// </summary>
    public static async ValueTask<string?> PaaSNetworkAnalysis(CloudPhoneModel phone)
    {
        // The instanceId is reached through null-conditional access. A phone with no PaaS connect
        // info therefore sends "instanceId": null rather than throwing.
        var api = await Post<ApiResult<string>>(ApiUri.PaaSNetworkAnalysis,
            new { phone.id, instanceId = phone.paasConnectInfo?.vclustersPaasStreamToken?.instanceId });
        // A null reply or a non-zero status yields null. On success, As() parses data as a string,
        // and that string is also null when data is absent or JSON null.
        return api?.IsSuccess == true ? api.As() : null;
    }

    /// <summary>
    /// 上报云机连接日志
    /// </summary>
    public static ValueTask<ApiResult?> ReportCardLinkLog(CardLinkLogModel model) =>
        Post<ApiResult>(ApiUri.ReportCardLinkLog, model);

    /// <summary>
    /// 更换设备
    /// </summary>
    /// <param name="isSyncData">1 同步数据</param>
    /// <param name="reason">更换原因 1-4</param>
    public static ValueTask<ApiResult?> SelectReplaceCloud(List<long> ids, long mealId, int isSyncData, int reason) =>
        Post<ApiResult>(ApiUri.SelectReplaceCloud, new { ids, mealId, isSyncData, reason });

    /// <summary>
    /// 更换设备失败后处理
    /// </summary>
    /// <param name="failOperationType">2 重新更换设备 11 恢复云手机</param>
    public static ValueTask<ApiResult?> DeviceChangeRetry(long userCardId, int failOperationType) =>
        Post<ApiResult>(ApiUri.DeviceChangeRetry, new { userCardId, failOperationType });

    /// <summary>
    /// 取消更换设备（数据迁移中）
    /// </summary>
    public static ValueTask<ApiResult?> DeviceChangeCancel(long userCardId) =>
        Post<ApiResult>(ApiUri.DeviceChangeCancel, new { userCardId });

    #endregion

    #region 分组

    /// <summary>
    /// 分组列表
    /// </summary>
    public static ValueTask<ApiResult?> GetMultiWindowMonitorGroupList() =>
        Get<ApiResult>(ApiUri.GroupList);

    /// <summary>
    /// 新建分组
    /// </summary>
    public static ValueTask<ApiResult?> AddMultiWindowMonitorGroup(string groupName) =>
        Post<ApiResult>(ApiUri.GroupAdd, new { groupName });

    /// <summary>
    /// 修改分组名称
    /// </summary>
    public static ValueTask<ApiResult?> UpdateMultiWindowMonitorGroup(int id, string groupName) =>
        Post<ApiResult>(ApiUri.GroupRename, new { id, groupName });

    /// <summary>
    /// 移动云机到分组
    /// </summary>
    public static ValueTask<ApiResult?> MoveMultiWindowMonitorGroupData(int groupId, List<long> ids) =>
        Post<ApiResult>(ApiUri.GroupMove, new { groupId, ids });

    /// <summary>
    /// 删除分组（组内云机回到默认分组）
    /// </summary>
    public static ValueTask<ApiResult?> DelMultiWindowMonitorGroupOp(int groupId) =>
        Post<ApiResult>(ApiUri.GroupDelete, new { id = groupId });

    #endregion

    #region 应用与文件

    /// <summary>
    /// 批量应用操作
    /// </summary>
    /// <param name="operationType">1启动 2停止 3卸载</param>
    public static ValueTask<ApiResult?> ClientBatchOperationApp(List<long> userCardIds, string packageName, int operationType) =>
        Post<ApiResult>(ApiUri.ClientBatchOperationApp, new { userCardIds, packageName, operationType });

    /// <summary>
    /// 已上传文件
    /// </summary>
    /// <param name="fileType">0全部 1应用 2文件</param>
    public static ValueTask<ApiResult<PageListModel<FileUploadInfoModel>>?> GetPhoneFileRecords(int fileType, int page, int limit) =>
        Get<ApiResult<PageListModel<FileUploadInfoModel>>>($"{ApiUri.PhoneFileRecords}?fileType={fileType}&page={page}&limit={limit}");

    /// <summary>
    /// 推送文件到云机
    /// </summary>
    public static ValueTask<ApiResult?> CardPushFile(List<long> fileIds, List<long> userCardIds) =>
        Post<ApiResult>(ApiUri.CardPushFile, new { fileIds, userCardIds });

    /// <summary>
    /// 文件推送记录
    /// </summary>
    public static ValueTask<ApiResult<PageListModel<FilePushRecordModel>>?> GetFilePushRecord(List<long> fileIds, int page, int limit) =>
        Post<ApiResult<PageListModel<FilePushRecordModel>>>(ApiUri.FilePushRecord, new { fileIds, page, limit });

    #endregion

    #region 转移

    /// <summary>
    /// 转移云机到其他账号
    /// </summary>
    /// <param name="isClear">1 清除数据</param>
    public static ValueTask<ApiResult?> TransferOperate(string toPhone, List<long> ids, string password, int isClear) =>
        Post<ApiResult>(ApiUri.TransferOperate, new { toPhone, ids, password, isClear });

    /// <summary>
    /// 转移记录
    /// </summary>
    public static ValueTask<ApiResult<PageListModel<TransferRecodeModel>>?> GetTransferRecodeByClient(int page, int limit) =>
        Get<ApiResult<PageListModel<TransferRecodeModel>>>($"{ApiUri.TransferRecode}?page={page}&limit={limit}");

    #endregion

    #region 套餐

    /// <summary>
    /// This cache is shared by every caller for the life of the process. It holds only successful
    /// replies, so a failed fetch never overwrites an earlier good list.
    /// </summary>
    private static ApiResult? mealListCache;

    /// <summary>
    /// 套餐列表（data 为 MealListModel）
    /// </summary>
    /// <param name="useCache">已加载过时直接用上次结果</param>
    public static async ValueTask<ApiResult?> GetMealList(bool useCache)
    {
        // With useCache false the cache is skipped but still refreshed on success, so passing
        // false forces a reload. With useCache true and nothing cached yet, the list is fetched
        // from the network.
        if (useCache && mealListCache != null) return mealListCache;
        var api = await Get<ApiResult>(ApiUri.MealList);
        // A null or failed reply is still returned to the caller but is not stored. The next
        // useCache call therefore tries the network again.
        if (api?.IsSuccess == true) mealListCache = api;
        return api;
    }

    /// <summary>
    /// 是否开放批量购买（data 为 bool）
    /// </summary>
    public static ValueTask<ApiResult?> GetPhoneMealBatchSwitch() =>
        Get<ApiResult>(ApiUri.PhoneMealBatchSwitch);

    /// <summary>
    /// 云机可更换的套餐
    /// </summary>
    public static async ValueTask<List<ChangePackageModel>?> GetChangePackageList(List<long> userCardIds)
    {
        var api = await Post<ApiResult<List<ChangePackageModel>>>(ApiUri.ChangePackageList, new { userCardIds });
        // A failed request and a successful reply with null data both give null. An empty array
        // from the server comes back as an empty list.
        return api?.IsSuccess == true ? api.As() : null;
    }

    #endregion

    #region 群控

    /// <summary>
    /// 开启群控会话
    /// </summary>
    public static ValueTask<ApiResult<MultiControlModel>?> MultiControlStart(IList<long> userCardIds, long masterId) =>
        Post<ApiResult<MultiControlModel>>(ApiUri.MultiControlStart, new { userCardIds, masterId });

    /// <summary>
    /// 关闭群控会话
    /// </summary>
    public static ValueTask<ApiResult?> MultiControlStop(string sessionId) =>
        Post<ApiResult>(ApiUri.MultiControlStop, new { sessionId });

    /// <summary>
    /// 向群控会话添加云机
    /// </summary>
    public static ValueTask<ApiResult<MultiControlModel>?> MultiControlAdd(List<long> userCardIds, string sessionId) =>
        Post<ApiResult<MultiControlModel>>(ApiUri.MultiControlAdd, new { userCardIds, sessionId });

    /// <summary>
    /// 更换群控主控
    /// </summary>
    public static ValueTask<ApiResult?> MultiControlChangeMaster(string sessionId, long masterId) =>
        Post<ApiResult>(ApiUri.MultiControlChangeMaster, new { sessionId, masterId });

    #endregion

    /// <summary>
    /// 服务器时间（不可达时取本机时间）
    /// </summary>
    public static async ValueTask<DateTime> GetServerSystemTime()
    {
        // The data field is read as a string; a reply whose data is not a JSON string parses to
        // null.
        var api = await Get<ApiResult<string>>(ApiUri.ServerSystemTime);
        // IsSuccess is not checked, so any reply whose data parses as a date is used.
        // DateTime.TryParse returns false for null text, so an unreachable service falls back to
        // the local clock. Parsing follows the current culture.
        return DateTime.TryParse(api?.As(), out var time) ? time : DateTime.Now;
    }
}
