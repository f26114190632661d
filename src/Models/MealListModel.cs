namespace ZalveLix.Models;

/// <summary>
/// 套餐列表
/// </summary>
public class MealListModel
{
    /// <summary>
    /// 套餐类型（图标）列表，每个套餐类型 + 安卓版本一项
    /// </summary>
    public List<MealIconModel>? mealIconList { get; set; }

    public List<PhoneMealConfigure>? phoneMealConfigureList { get; set; }

    /// <summary>
    /// 可选安卓版本
    /// </summary>
    public List<string>? androidVersionList { get; set; }
}

/// <summary>
/// 套餐类型
/// </summary>
public class MealIconModel
{
    public string phoneType { get; set; } = "";

    public string phoneTypeName { get; set; } = "";

    public string androidVersion { get; set; } = "";
}

/// <summary>
/// 套餐配置
/// </summary>
public class PhoneMealConfigure
{
    public string cloudSetMealType { get; set; } = "";
}
