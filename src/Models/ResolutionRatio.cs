namespace ZalveLix.Models;

/// <summary>
/// 云机分辨率（序号、宽、高、像素密度）
/// </summary>
public record ResolutionRatio(int Id, int Width, int Height, int Density);
