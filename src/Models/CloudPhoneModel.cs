using System.Text.Json.Serialization;

namespace ZalveLix.Models;

/// <summary>
/// 云手机（列表、详情与挂载连接信息）
/// </summary>
public class CloudPhoneModel
{
    /// <summary>
    /// 云机 ID
    /// </summary>
    public long id { get; set; }

    /// <summary>
    /// 用户卡 ID
    /// </summary>
    public long userCardId { get; set; }

    /// <summary>
    /// 资源 ID（设备编号）
    /// </summary>
    public long resourceId { get; set; }

    /// <summary>
    /// 设备名称（备注）
    /// </summary>
    public string? diskName { get; set; }

    /// <summary>
    /// 分组
    /// </summary>
    public int groupId { get; set; }

    public string? groupName { get; set; }

    /// <summary>
    /// 剩余有效时长（秒）
    /// </summary>
    public int validTime { get; set; }

    /// <summary>
    /// 计时云机剩余时长（秒）
    /// </summary>
    public long residueTime { get; set; }

    /// <summary>
    /// 到期时间
    /// </summary>
    public string? exceptTime { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public string? ctime { get; set; }

    /// <summary>
    /// 卡类型 0包天 1计时
    /// </summary>
    public int userCardType { get; set; }

    /// <summary>
    /// 业务状态 0正常 8重启中 9恢复出厂中 11更换中 12更换失败
    /// </summary>
    public int businessStatus { get; set; }

    /// <summary>
    /// 资源状态 0正常 1维护 2故障
    /// </summary>
    public int resourceStatus { get; set; }

    /// <summary>
    /// 操作状态 3维护 4故障
    /// </summary>
    public int opStatus { get; set; }

    /// <summary>
    /// 维护结束时间
    /// </summary>
    public string maintenanceEndTime { get; set; } = "";

    /// <summary>
    /// 是否授权获得的云机 "1"是 "0"自己的
    /// </summary>
    public string? authPhone { get; set; }

    public string? phoneAuthStatus { get; set; }

    /// <summary>
    /// 套餐类型
    /// </summary>
    public string? buyVipType { get; set; }

    public string? androidVersion { get; set; }

    /// <summary>
    /// 是否过期（本地计算）
    /// </summary>
    public bool overdue { get; set; }

    #region 挂载连接信息

    public string? internetHttp { get; set; }
    public string? internetHttps { get; set; }
    public string? internetIp { get; set; }
    public string? localIp { get; set; }
    public int internetBusinessPort { get; set; }
    public int internetVideoPort { get; set; }
    public string? cardToken { get; set; }
    public string? sn { get; set; }
    public string? factory { get; set; }
    public bool isWebrtc { get; set; }
    public string? webrtcNetworkAnalysis { get; set; }
    public string? webrtcSignalOuter { get; set; }
    public string? audioVideoVersionNumber { get; set; }

    /// <summary>
    /// PaaS 连接信息
    /// </summary>
    public PaasConnectInfoModel? paasConnectInfo { get; set; }

    /// <summary>
    /// WebRTC 网络分析结果
    /// </summary>
    public WebRtcNetAnalysisModel? WebRtcNetAnalysis { get; set; }

    #endregion

    #region 本地排序序号

    [JsonIgnore] public int DiskNameOrderAsc { get; set; }
    [JsonIgnore] public int DiskNameOrderDesc { get; set; }
    [JsonIgnore] public int ValidTimeOrderAsc { get; set; }
    [JsonIgnore] public int ValidTimeOrderDesc { get; set; }
    [JsonIgnore] public int CreateTimeOrderAsc { get; set; }
    [JsonIgnore] public int CreateTimeOrderDesc { get; set; }

    #endregion

    /// <summary>
    /// 是否 PaaS 云机（挂载后带 PaaS 连接信息）
    /// </summary>
    [JsonIgnore]
    public bool IsPaaS => paasConnectInfo != null;

    /// <summary>
    /// 是否计时云机
    /// </summary>
    [JsonIgnore]
    public bool IsTimePhone => userCardType == 1;

    /// <summary>
    /// 剩余不足 24 小时
    /// </summary>
    [JsonIgnore]
    public bool ExpiredLessThan1Day => IsTimePhone ? residueTime < 86400 : validTime < 86400;
}

/// <summary>
/// PaaS 连接信息
/// </summary>
public class PaasConnectInfoModel
{
    public PaasInstanceInfo? instanceInfo { get; set; }
    public PaasStreamToken? vclustersPaasStreamToken { get; set; }
    public PaasControlToken? vclustersPaasControlToken { get; set; }

    public class PaasInstanceInfo
    {
        public List<PaasForwardServer>? forwardServer { get; set; }
    }

    public class PaasForwardServer
    {
        public string publicIp { get; set; } = "";
    }

    public class PaasStreamToken
    {
        public string? instanceId { get; set; }
        public string? ip { get; set; }
        public string? token { get; set; }
        public PaasSignalInfo? signalInfo { get; set; }
    }

    public class PaasSignalInfo
    {
        public string? signalTcp { get; set; }
    }

    public class PaasControlToken
    {
        public string? token { get; set; }
    }
}

/// <summary>
/// WebRTC 网络分析结果
/// </summary>
public class WebRtcNetAnalysisModel
{
    /// <summary>
    /// 出口 IP:端口
    /// </summary>
    public string? OutIpPort { get; set; }
}
