/*
 * Holds per-account state on V. The bearer header is rebuilt on each read from the remembered
 * user's token. The server clock is settable and starts at local time. The data folder is chosen
 * by phone number. The meal (plan) type collections are replaced together by LoadMealIcon from the
 * VLogic.GetMealList response.
 */
using System.Net.Http.Headers;
using ZalveLix.Business;
using ZalveLix.Models;
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix
{
    public static partial class V
    {
        /// <summary>
        /// 请求携带的登录令牌（记住的当前账号）
        /// </summary>
        public static AuthenticationHeaderValue? AuthorizationHeader =>
            NativeConfig.GetUser() is { token.Length: > 0 } user ? new AuthenticationHeaderValue("Bearer", user.token) : null;

        /// <summary>
        /// 服务器时间（定时从服务端同步）
        /// </summary>
        public static DateTime ServerTime { get; set; } = DateTime.Now;

        /// <summary>
        /// 当前账号的数据目录（不存在则创建）
        /// </summary>
        public static string UserDataDir
        {
            get
            {
                // A missing user, or a phone number that is null, empty or whitespace, falls back
                // to the shared "default" folder; otherwise the path is
                // AppDataDir/users/<phoneNumber>.
                var user = NativeConfig.GetUser()?.phoneNumber;
                string dir = Path.Combine(AppDataDir, "users", string.IsNullOrWhiteSpace(user) ? "default" : user);
                // CreateDirectory does nothing when the folder exists, so every read returns a
                // folder that exists.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// 套餐类型列表（套餐类型 + 安卓版本）
        /// </summary>
        public static List<MealIconModel> MealIconList { get; private set; } = [];

        /// <summary>
        /// 按套餐类型分组的套餐列表
        /// </summary>
        public static Dictionary<string, List<MealIconModel>> MealIconDictionary { get; private set; } = [];

        /// <summary>
        /// 去重后的套餐类型（每个套餐类型取第一项）
        /// </summary>
        public static List<MealIconInfoViewModel> MealIconListDistinct { get; private set; } = [];

        /// <summary>
        /// 加载套餐类型列表
        /// </summary>
        public static async Task LoadMealIcon()
        {
            var api = await VLogic.GetMealList(true);
            var list = api?.As<MealListModel>("data")?.mealIconList;
            // A failed call or a response without data leaves all three collections as they were.
            if (list == null) return;
            MealIconList = list;
            // Each phoneType maps to all of its entries, kept in response order.
            MealIconDictionary = list.GroupBy(x => x.phoneType).ToDictionary(x => x.Key, x => x.ToList());
            // DistinctBy keeps the first entry per phoneType in list order, and that entry is what
            // each view model wraps.
            MealIconListDistinct = list.DistinctBy(x => x.phoneType).Select(x => new MealIconInfoViewModel(x)).ToList();
        }
    }
}
