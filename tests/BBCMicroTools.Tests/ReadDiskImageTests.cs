using Xunit;
using static BBCMicroTools.Tests.Samples;

namespace BBCMicroTools.Tests;

public class ReadDiskImageTests
{
    private static readonly byte[] Hello = Bytes("HELLO WORLD");

    [Fact]
    public void CataloguesASingleSidedImage()
    {
        using var run = new ToolRun();
        run.Write("games.ssd", Side("GAMES", 7, 3, 20, new DfsFile("ZAP", '$', 0x1900, 0x8023, Hello, 2, Locked: true),
                                                   new DfsFile("ARC", 'B', 0x3000, 0x3000, Hello, 3),
                                                   new DfsFile("ALPHA", '$', 0x1900, 0x1900, Hello, 4)));

        var result = run.Run(ToolRun.ReadDiskImage, "games.ssd");

        Assert.Equal(0, result.ExitCode);
        Assert.Contains("GAMES        (07)\r\nDrive 0             Option 3 (EXEC)\r\n", result.Out);
        Assert.Contains("    ALPHA               ZAP      L\r\n\r\n  B.ARC       \r\n", result.Out);
    }
}
