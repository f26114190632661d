/*
 * Checks the Foundation helpers in memory, without a server: parsing of partly failed batches,
 * string checks and masks, pagination, query strings, stream bytes, MAC formatting and the SR
 * singleton holder.
 */
using System.Text.Json;
using ZalveLix.Foundation.Extensions;

namespace ZalveLix.Tests;

public class FoundationTests
{
    [Fact]
    public void PartialFailureKeepsNumericStringIdsInAttemptedOrder()
    {
        using var doc = JsonDocument.Parse("""["12", 34, "x", "56", null]""");
        var failed = VPartialSupport.ParseFailedIdSet(doc.RootElement);
        // Only string elements that parse as numbers are kept: "12" and "56". The JSON number 34,
        // "x" and null are dropped.
        Assert.Equal(new HashSet<long> { 12, 56 }, failed);

        using var notArray = JsonDocument.Parse("""{"ids":["12"]}""");
        Assert.Empty(VPartialSupport.ParseFailedIdSet(notArray.RootElement));
        // A non-array root and a default JsonElement both give an empty set rather than throwing.
        Assert.Empty(VPartialSupport.ParseFailedIdSet(default));

        // The result follows the attempted list's order (56 before 12), as strings.
        Assert.Equal(["56", "12"], VPartialSupport.IntersectFailedResourceIds([56, 1, 12, 7], failed));
    }

    [Fact]
    public void StringChecksAndMasks()
    {
        Assert.True("13912345678".IsPhone());
        // IsPhone wants 11 digits and rejects "12" as a start; 12 digits also fail.
        Assert.False("12912345678".IsPhone());
        Assert.False("139123456789".IsPhone());

        Assert.True("012345".IsVerifyCode());
        Assert.False("12345a".IsVerifyCode());
        Assert.True("135790".IsNumber());
        Assert.False("1357a".IsNumber());
        Assert.True("11010519491231002X".IsIDCard());
        Assert.False("11010519491231002X99".IsIDCard());

        // Without a mode, IsAddress needs ip:port. Mode 1 checks an IP alone, with each part at
        // most 255. Mode 2 checks ":port" alone, at most 65535.
        Assert.True("127.0.0.1:8080".IsAddress());
        Assert.False("127.0.0.1".IsAddress());
        Assert.True("127.0.0.255".IsAddress(1));
        Assert.False("127.0.0.256".IsAddress(1));
        Assert.True(":65535".IsAddress(2));
        Assert.False(":65536".IsAddress(2));

        Assert.Equal("139****5678", "13912345678".GetStarPhone());
        // The middle is always four stars: "abcdefwxyz" keeps 2 and 2 and hides six characters as
        // "****".
        Assert.Equal("ab****yz", "abcdefwxyz".GetStarString(2, 2));
        Assert.Equal("", ((string)null!).GetStarPhone());
    }

    [Fact]
    public void PaginateClampsPageAndReportsNeighbours()
    {
        var items = Enumerable.Range(1, 25);
        // Page 0 is clamped to 1; 25 items at 10 per page give 3 pages, the last holding 5.
        var first = items.Paginate(0, 10);
        Assert.Equal(1, first.Page);
        Assert.Equal(Enumerable.Range(1, 10), first.Data);
        Assert.Equal(3, first.TotalPages);
        Assert.True(first.HasNext);
        Assert.False(first.HasPrevious);

        var last = items.Paginate(3, 10);
        Assert.Equal([21, 22, 23, 24, 25], last.Data);
        Assert.False(last.HasNext);
        Assert.True(last.HasPrevious);
        Assert.Equal(25, last.Total);
    }

    [Fact]
    public void UriQueryMacAddressAndStreamBytes()
    {
        var query = new Dictionary<string, object> { ["name"] = "a b&c", ["page"] = 2 };
        Assert.Equal("name=a b&c&page=2", query.ToUriQuery());
        // Encoding turns the space into "+" and "&" into "%26"; a null value becomes an empty one
        // in both forms.
        Assert.Equal("name=a+b%26c&page=2", query.ToUriQueryEncode());
        var withNull = new Dictionary<string, object> { ["name"] = null!, ["page"] = 2 };
        Assert.Equal("name=&page=2", withNull.ToUriQuery());
        Assert.Equal("name=&page=2", withNull.ToUriQueryEncode());

        var written = new MemoryStream();
        written.Write([1, 2, 3]);
        Assert.Equal([1, 2, 3], written.AsBytes());

        Assert.Equal("00:1A:FF", new byte[] { 0x00, 0x1A, 0xFF }.ToMacAddress());
    }

    public class Named(string name)
    {
        public string Name { get; } = name;
    }

    [Fact]
    public void SingletonRefusesArgumentsOnceCreatedAndResetRecreates()
    {
        // The first GetInstance builds Named with "a"; passing arguments once an instance exists
        // throws, and only Reset lets "b" build a new one.
        Assert.Equal("a", SR<Named>.GetInstance("a").Name);
        Assert.Throws<InvalidOperationException>(() => SR<Named>.GetInstance("b"));
        SR<Named>.Reset();
        Assert.Equal("b", SR<Named>.GetInstance("b").Name);
    }
}
