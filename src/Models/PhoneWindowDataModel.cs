/*
 * Stores one cloud phone window's position and size as a row of the phone_window_data SQLite
 * table, keyed by Id.
 */
using SQLite;

namespace ZalveLix.Models;

/// <summary>
/// 云机窗口位置与尺寸
/// </summary>
[Table("phone_window_data")]
public class PhoneWindowDataModel
{
    [PrimaryKey]
    public long Id { get; set; }

    public double X { get; set; }

    public double Y { get; set; }

    public double Width { get; set; }

    public double Height { get; set; }
}
