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

    [Fact]
    public void DeclinedExportOverwriteKeepsTheExistingFile()
    {
        using var run = new ToolRun();
        run.Write("disk.ssd", Side("DISK", 0, 0, 4, new DfsFile("HELLO", '$', 0x1900, 0x1900, Hello, 2)));
        run.Write("0_$.HELLO", Bytes("KEEP ME"));

        var result = run.RunAnswering('N', ToolRun.ReadDiskImage, "--export=HELLO", "disk.ssd");

        Assert.Equal(0, result.ExitCode);
        Assert.Contains("Skipped exporting :0.$.HELLO", result.Out);
        Assert.Equal("KEEP ME", run.ReadText("0_$.HELLO"));
    }

    [Fact]
    public void DumpStartsAtSectorZeroAndCoversAFullImage()
    {
        using var run = new ToolRun();
        run.Write("full.ssd", Side("TITLE", 0, 0, 800, new DfsFile("HELLO", '$', 0, 0, Hello, 2)));

        var result = run.Run(ToolRun.ReadDiskImage, "--dump", "full.ssd");

        Assert.Contains("full.ssd     - TITLE        :0 T00/S00 (000)\r\n000000  T  I  T  L  E ", result.Out);
        Assert.Contains(":0 T79/S09 (31f)", result.Out);
        Assert.DoesNotContain("This image appears to only have", result.All);
    }
}
