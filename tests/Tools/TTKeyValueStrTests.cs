using Syvetra.Tools;

namespace Tests.Tools;

public class TTKeyValueStrTests
{
    [Fact]
    public void NestedGroupsAndListsRoundTrip()
    {
        var inner = new TTKeyValueStr();
        inner.Add("NAME", "Troop 1");
        var kvs = new TTKeyValueStr();
        kvs.Add("ID", 42);
        kvs.Add("TROOP", inner);
        // The same group is added twice, and both list entries must read back.
        kvs.Add("LIST", new[] { inner, inner });

        var parsed = new TTKeyValueStr(kvs.ToString());

        Assert.Equal(42, parsed["ID"].ToInt());
        Assert.Equal("Troop 1", (string)parsed["TROOP"]["NAME"]);
        var list = parsed["LIST"].ToKeyValueStrArray();
        Assert.Equal(2, list.Length);
        Assert.Equal("Troop 1", (string)list[1]["NAME"]);
    }

    /// <summary>
    /// -1 checks that the sign survives the hex form at both int and long width.
    /// </summary>
    [Theory]
    [InlineData(8)]
    [InlineData(200)]
    [InlineData(-1)]
    public void IntsWrittenAsHexReadBackUnchanged(int value)
    {
        var kvs = new TTKeyValueStr();
        kvs.Add("V", value);
        kvs.Add("L", (long)value);

        var parsed = new TTKeyValueStr(kvs.ToString());

        Assert.Equal(value, parsed["V"].ToInt());
        Assert.Equal(value, parsed["L"].ToLong());
    }

    [Fact]
    public void LastPairWithoutSeparatorIsDropped()
    {
        // Only pairs that end in a comma are parsed, so "b=2" is lost.
        var parsed = new TTKeyValueStr("a=1,b=2");

        Assert.True(parsed.ContainsKey("a"));
        Assert.False(parsed.ContainsKey("b"));
    }
}
