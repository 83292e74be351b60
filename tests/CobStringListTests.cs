/*
 * Checks that CommaText gives back a command and its parameters after they are nested inside an
 * outer list led by 26. It also checks that reading splits at blanks and commas and undoes
 * quoting, and that AddPair yields name=value items.
 */
using Brilara.Common;
using Xunit;

public class CobStringListTests
{
    private static CobStringList read(string text)
    {
        CobStringList l = new CobStringList();
        l.CommaText = text;
        return l;
    }

    [Fact]
    public void RequestReadsBackAsSent()
    {
        string[][] requests =
        {
            new[] { "IPC_CREATE", "/,/tmp" },
            new[] { "IPC_CLOSE", "" },
            new[] { "IPC_CREATE", "C:\\My Files,\"quoted\", x" },
        };
        foreach (string[] r in requests)
        {
            // nested as cbSender.SendMessage does
            CobStringList u = new CobStringList { r[0], r[1] };
            // The inner list's CommaText becomes one item of the outer list, so it is quoted again
            // and its quotes are doubled, as the literal check after the loop shows.
            CobStringList v = new CobStringList { "26", u.CommaText };

            CobStringList l = read(v.CommaText);
            Assert.Equal(new[] { "26", u.CommaText }, l);
            Assert.Equal(r, read(l[1]));
        }
        Assert.Equal("26,\"IPC_CREATE,\"\"/,/tmp\"\"\"", new CobStringList { "26", "IPC_CREATE,\"/,/tmp\"" }.CommaText);
        // A lone empty item must not come out as empty text, because empty text reads back as no
        // items.
        Assert.Equal("\"\"", new CobStringList { "" }.CommaText);
    }

    [Fact]
    public void ReadingSplitsAtBlanksAndCommas()
    {
        Assert.Equal(new[] { "a", "b", "c d" }, read("  a b,\"c d\" "));
        Assert.Equal(new[] { "IPC_CLOSE", "" }, read("IPC_CLOSE,"));
        // Two commas in a row give an empty item between them, and the final comma gives one more.
        Assert.Equal(new[] { "say \"hi\"", "", "" }, read("\"say \"\"hi\"\"\",,"));
        Assert.Empty(read(" "));
    }

    [Fact]
    public void AddPairAddsNameEqualsValue()
    {
        CobStringList l = new CobStringList();
        l.AddPair("SnapshotGUID", "1234");
        l.AddPair("/tmp", "\\\\?\\GLOBALROOT\\Device\\HarddiskVolumeShadowCopy1");
        Assert.Equal("SnapshotGUID=1234,/tmp=\\\\?\\GLOBALROOT\\Device\\HarddiskVolumeShadowCopy1", l.CommaText);
    }
}
