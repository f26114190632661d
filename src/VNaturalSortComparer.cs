/*
 * Orders strings naturally. Runs of ASCII digits compare by numeric value, other characters
 * compare case-insensitively, and null sorts before any string.
 */
namespace ZalveLix
{
    /// <summary>
    /// 自然排序：数字段按数值比较（"a2" 在 "a10" 前），其余按字符比较（不区分大小写），null 最前
    /// </summary>
    public sealed class VNaturalSortComparer : IComparer<string?>
    {
        public static VNaturalSortComparer Instance { get; } = new();

        public int Compare(string? x, string? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x == null) return -1;
            if (y == null) return 1;
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]))
                {
                    int si = i, sj = j;
                    while (i < x.Length && char.IsAsciiDigit(x[i])) i++;
                    while (j < y.Length && char.IsAsciiDigit(y[j])) j++;
                    // Stripping leading zeros and then comparing length first means a longer run
                    // is the larger number, with no parsing and so no overflow. Example: "a007" vs
                    // "a10": "7" (length 1) beats "10" (length 2), so a007 sorts first.
                    var a = x.AsSpan(si, i - si).TrimStart('0');
                    var b = y.AsSpan(sj, j - sj).TrimStart('0');
                    int c = a.Length != b.Length ? a.Length.CompareTo(b.Length) : a.SequenceCompareTo(b);
                    if (c != 0) return c;
                }
                else
                {
                    int c = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                    if (c != 0) return c;
                    i++;
                    j++;
                }
            }
            // The string with fewer characters left sorts first; on a full tie such as "a01" vs
            // "a1" or "A" vs "a", the ordinal comparison keeps the order total.
            int rest = (x.Length - i).CompareTo(y.Length - j);
            return rest != 0 ? rest : string.CompareOrdinal(x, y);
        }
    }
}
