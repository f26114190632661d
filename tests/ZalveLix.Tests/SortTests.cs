namespace ZalveLix.Tests;

public class SortTests
{
    [Fact]
    public void NaturalSortPutsNumbersInValueOrder()
    {
        string?[] names = ["a10", "B1", "a2", null, "a02b", "a2b", "手机9", "手机10", "a"];
        var sorted = names.OrderBy(x => x, V.NaturalSortComparer).ToArray();
        Assert.Equal([null, "a", "a2", "a02b", "a2b", "a10", "B1", "手机9", "手机10"], sorted);
    }
}
