/*
 * String helpers in four groups. Lenient number parsers return 0 or false instead of throwing.
 * Regex format checks reject null or whitespace first and compile a new Regex on each call. WPF
 * conversions turn colour strings and file paths into colours, brushes and bitmaps. Masking
 * helpers replace the middle of a string with four asterisks.
 */
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalveLix.Foundation.Extensions;

public static class StringExtension
{
    /// <summary>
    /// 16进制转10进制
    /// </summary>
    public static int HexToInt32(this string str)
    {
        int result = 0;
        try
        {
            // Base 16 parsing accepts an optional "0x" prefix and wraps into the sign bit, so "FF"
            // gives 255 and "FFFFFFFF" gives -1. Invalid text such as "zz" gives 0 because the
            // exception is swallowed.
            result = Convert.ToInt32(str, 16);
        }
        catch { }
        return result;
    }

    /// <summary>
    /// 转UInt32
    /// </summary>
    public static UInt32 ToUInt32(this string str)
    {
        // TryParse leaves the result at 0 on failure, so "abc", "-1" and null all return 0, the
        // same as a real "0".
        UInt32.TryParse(str, out UInt32 result);
        return result;
    }


    /// <summary>
    /// 转double
    /// </summary>
    public static double ToDouble(this string str)
    {
        // The parse uses the current culture, so whether "1.5" or "1,5" is read as one and a half
        // depends on the machine's settings.
        double.TryParse(str, out double result);
        return result;
    }

    /// <summary>
    /// 转decimal
    /// </summary>
    public static decimal ToDecimal(this string str)
    {
        decimal.TryParse(str, out decimal result);
        return result;
    }

    /// <summary>
    /// 转int
    /// </summary>
    public static int ToInt32(this string str)
    {
        int.TryParse(str, out int result);
        return result;
    }

    /// <summary>
    /// 转bool
    /// </summary>
    public static bool ToBool(this string str)
    {
        // Only "true" and "false" are accepted, in any case and with surrounding whitespace; "1"
        // gives false.
        bool.TryParse(str, out bool result);
        return result;
    }

    /// <summary>
    /// 转long
    /// </summary>
    public static long ToInt64(this string str)
    {
        long.TryParse(str, out long result);
        return result;
    }

    public static bool IsEmpty(this string str)
    {
        // Whitespace-only text counts as empty, so "  " returns true.
        return string.IsNullOrWhiteSpace(str);
    }

    public static bool IsBase64String(this string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return false;
        }

        // The regex allows only base64 characters with up to three trailing '=', and
        // TryFromBase64String then checks the padding, so "QQ==" passes and "Q===" fails. A buffer
        // of s.Length bytes is always large enough, because decoded data is at most three quarters
        // of the input length.
        if (s.Length % 4 == 0 && Regex.IsMatch(s, @"^[a-zA-Z0-9\+/]*={0,3}$", RegexOptions.None))
        {
            Span<byte> buffer = new(new byte[s.Length]);

            return Convert.TryFromBase64String(s, buffer, out _);
        }
        else
        {
            // 如果长度不是4的倍数或含有非法字符，直接返回false
            return false;
        }
    }

    /// <summary>
    /// 是否为数字
    /// </summary>
    public static bool IsNumber(this string str)
    {
        if (string.IsNullOrWhiteSpace(str))
            return false;
        // In .NET, \d matches any Unicode decimal digit, not only 0-9.
        Regex rx = new Regex(@"^\d+$");
        return rx.IsMatch(str);
    }

    /// <summary>
    /// 验证码格式
    /// </summary>
    public static bool IsVerifyCode(this string str)
    {
        if (string.IsNullOrWhiteSpace(str))
            return false;
        // Exactly six digits, so "012345" passes and "12345" fails.
        Regex rx = new Regex(@"^\d{6}$");
        return rx.IsMatch(str);
    }

    /// <summary>
    /// 不以0开始的数字
    /// </summary>
    public static bool IsNumberF0(this string str)
    {
        if (string.IsNullOrWhiteSpace(str))
            return false;
        // One to eight digits with a nonzero first digit, so "10" passes while "0" and "123456789"
        // fail.
        Regex rx = new Regex(@"^[1-9]{1}[0-9]{0,7}$");
        return rx.IsMatch(str);
    }

    /// <summary>
    /// 校验是否为IP地址
    /// </summary>
    /// <param name="mode">0 IP+端口，1 IP，2 端口</param>
    public static bool IsAddress(this string address, int mode = 0)
    {
        if (string.IsNullOrWhiteSpace(address))
            return false;
        string regexStr;
        // Mode 1 matches a bare dotted IPv4 address, mode 2 a port written with a leading colon
        // such as ":8080", and any other mode both together as "a.b.c.d:port". Octets run 0-255,
        // and a one- or two-digit octet may have a leading zero such as "01". Ports run 0-65535
        // without leading zeros, so ":65536" fails.
        if (mode == 1)
        {
            regexStr = @"^(\d{1,2}|1\d\d|2[0-4]\d|25[0-5])\.(\d{1,2}|1\d\d|2[0-4]\d|25[0-5])\.(\d{1,2}|1\d\d|2[0-4]\d|25[0-5])\.(\d{1,2}|1\d\d|2[0-4]\d|25[0-5])$";
        }
        else if (mode == 2)
        {
            regexStr = @"^\:([0-9]|[1-9]\d{1,3}|[1-5]\d{4}|6[0-4]\d{3}|65[0-4]\d{2}|655[0-2]\d|6553[0-5])$";
        }
        else
        {
            regexStr = @"^(\d{1,2}|1\d\d|2[0-4]\d|25[0-5])\.(\d{1,2}|1\d\d|2[0-4]\d|25[0-5])\.(\d{1,2}|1\d\d|2[0-4]\d|25[0-5])\.(\d{1,2}|1\d\d|2[0-4]\d|25[0-5])\:([0-9]|[1-9]\d{1,3}|[1-5]\d{4}|6[0-4]\d{3}|65[0-4]\d{2}|655[0-2]\d|6553[0-5])$";
        }
        Regex rx = new Regex(regexStr);
        return rx.IsMatch(address);
    }

    /// <summary>
    /// 验证是否为手机号
    /// </summary>
    public static bool IsPhone(this string str)
    {
        if (string.IsNullOrWhiteSpace(str))
            return false;
        // Eleven digits starting with 1, with a second digit from 3 to 9.
        Regex rx = new Regex(@"^1[3-9]\d{9}$");
        return rx.IsMatch(str);
    }

    /// <summary>
    /// 验证是否为密码，数字和英文
    /// </summary>
    public static bool IsPassword(this string str)
    {
        if (string.IsNullOrWhiteSpace(str))
            return false;
        // Whitespace is already rejected, so this accepts any non-empty run of ASCII letters and
        // digits of any length.
        Regex rx = new Regex(@"^[a-zA-Z0-9]*$");
        return rx.IsMatch(str);
    }

    /// <summary>
    /// 8-16位
    /// </summary>
    public static bool IsPassword8_16(this string str)
    {
        if (string.IsNullOrWhiteSpace(str))
            return false;
        // 8 to 16 ASCII letters or digits, with no rule that both kinds appear.
        Regex rx = new Regex(@"^[a-zA-Z0-9]{8,16}$");
        return rx.IsMatch(str);
    }

    /// <summary>
    /// 验证是否为固话
    /// </summary>
    public static bool IsTel(this string str)
    {
        if (string.IsNullOrWhiteSpace(str))
            return false;
        // A 0 followed by 2-3 more digits, a hyphen, then 7-8 digits, as in "010-12345678".
        Regex rx = new Regex(@"^0\d{2,3}-\d{7,8}$");
        return rx.IsMatch(str);
    }

    /// <summary>
    /// 验证是否为邮箱
    /// </summary>
    public static bool IsEmail(this string str)
    {
        if (string.IsNullOrWhiteSpace(str))
            return false;
        Regex rx = new Regex(@"^[a-zA-Z0-9_-]+@[a-zA-Z0-9_-]+(\.[a-zA-Z0-9_-]+)+$");
        return rx.IsMatch(str);
    }

    /// <summary>
    /// 验证是否为身份证
    /// </summary>
    public static bool IsIDCard(this string str)
    {
        if (string.IsNullOrWhiteSpace(str))
            return false;
        // Checks 18 characters: a six-digit region not starting with 0, a year from 1800 to 3999,
        // month 01-12, day 01-31, three digits, then a digit or X. Dates are checked only by
        // pattern, so a day 31 in February passes.
        Regex rx = new Regex(@"^[1-9]\d{5}(18|19|([23]\d))\d{2}((0[1-9])|(10|11|12))(([0-2][1-9])|10|20|30|31)\d{3}[0-9Xx]$");
        return rx.IsMatch(str);
    }

    /// <summary>
    /// 16进制颜色转换为颜色
    /// </summary>
    public static System.Windows.Media.Color Color(this string hex)
    {
        // Accepts any string WPF's ColorConverter understands, such as "#FF0000" or a named
        // colour; unparseable text throws.
        return (System.Windows.Media.Color)ColorConverter.ConvertFromString(hex);
    }

    /// <summary>
    /// 默认转换纯色画刷
    /// </summary>
    public static SolidColorBrush Brush(this string hex)
    {
        return Brush<SolidColorBrush>(hex);
    }

    /// <summary>
    /// 16进制颜色转换为笔刷
    /// </summary>
    public static T Brush<T>(this string hex) where T : class
    {
        var bc = new BrushConverter();
        if (!string.IsNullOrWhiteSpace(hex))
        {
            // The cast throws if the converter's result cannot be cast to T; colour strings
            // convert to a SolidColorBrush.
            return (T)bc.ConvertFromString(hex);
        }
        else
        {
            // Null or whitespace input returns the shared Brushes.Transparent instance, which is
            // frozen and cannot be modified.
            return (T)(object)Brushes.Transparent;
        }
    }

    /// <summary>
    /// 读取本地图片
    /// </summary>
    public static BitmapImage Image(this string imagePath)
    {
        var bit = new BitmapImage();
        // A missing file returns an uninitialised BitmapImage rather than null.
        if (System.IO.File.Exists(imagePath))
        {
            bit.BeginInit();
            // OnLoad reads all pixels during EndInit, so the using block can close the file
            // afterwards; Freeze lets the image be used from other threads.
            bit.CacheOption = BitmapCacheOption.OnLoad;
            using (Stream stream = System.IO.File.OpenRead(imagePath))
            {
                bit.StreamSource = stream;
                bit.EndInit();
                bit.Freeze();
            }
        }
        return bit;
    }

    /// <summary>
    /// 隐藏手机号中间4位
    /// </summary>
    public static string GetStarPhone(this string phone)
    {
        if (phone == null)
        {
            phone = "";
        }
        // The greedy pattern keeps the first three and last four characters and replaces
        // everything between them with exactly four asterisks, so "13812345678" becomes
        // "138****5678". A 7-character input gains asterisks ("abcdefg" becomes "abc****defg"),
        // and shorter input is returned unchanged.
        return Regex.Replace(phone, @"(.{3}).*(.{4})", "$1****$2");
    }

    /// <summary>
    /// 自定义隐藏字符
    /// </summary>
    public static string GetStarString(this string str, int before = 4, int after = 4)
    {
        if (str == null)
        {
            str = "";
        }
        // The same masking with configurable kept lengths; with before=4 and after=4, "1234567890"
        // becomes "1234****7890".
        return Regex.Replace(str, $@"(.{{{before}}}).*(.{{{after}}})", "$1****$2");
    }
}
