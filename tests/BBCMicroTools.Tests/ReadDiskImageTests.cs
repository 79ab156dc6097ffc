using Xunit;
using static BBCMicroTools.Tests.Samples;

namespace BBCMicroTools.Tests;

public class ReadDiskImageTests
{
    private static readonly byte[] Hello = Bytes("HELLO WORLD");

    [Fact]
    public void CataloguesBothSidesOfADoubleSidedImageWithInfoAndOffsets()
    {
        using var run = new ToolRun();
        byte[] side0 = Side("GAMES", 7, 3, 20, new DfsFile("ZAP", '$', 0x1900, 0x8023, Hello, 2, Locked: true),
                                              new DfsFile("ARC", 'B', 0x3000, 0x3000, Hello, 3),
                                              new DfsFile("ALPHA", '$', 0x1900, 0x1900, Hello, 4));
        run.Write("games.dsd", DoubleSided(side0, Side("SIDE1", 1, 0, 20, new DfsFile("SCORES", 'D', 0, 0, Hello, 12))));

        var result = run.Run(ToolRun.ReadDiskImage, "--info", "--fpos", "games.dsd");

        Assert.Equal(0, result.ExitCode);
        Assert.Contains("GAMES        (07)\r\nDrive 0             Option 3 (EXEC)\r\nDir. :0.$           Lib. :0.$\n\r\n"
                        + "    ALPHA               ZAP      L\r\n\r\n  B.ARC       \r\n\r\n", result.Out);
        Assert.Contains("$.ZAP        L  001900 008023 00000B 002 (fpos: 000200)\r\n", result.Out);
        Assert.Contains("B.ARC           003000 003000 00000B 003 (fpos: 000300)\r\n", result.Out);
        Assert.Contains("SIDE1        (01)\r\nDrive 2             Option 0 (off)\r\n", result.Out);
        Assert.Contains("D.SCORES        000000 000000 00000B 00C (fpos: 002000)\r\n", result.Out);
    }

    [Fact]
    public void DecodesTheHighBitsOfLoadExecLengthAndStartSector()
    {
        using var run = new ToolRun();
        run.Write("high.ssd", Side("HIGH", 0, 0, 4, new DfsFile("TUBE", '$', 0x1900, 0x8023, Hello, 2, HighBits: 0xff),
                                                   new DfsFile("HOST", '$', 0x0e00, 0x0e00, Hello, 3, HighBits: 0x20)));

        var result = run.Run(ToolRun.ReadDiskImage, "--info", "high.ssd");

        Assert.Contains("$.TUBE          FF1900 FF8023 03000B 302\r\n", result.Out);
        Assert.Contains("$.HOST          000E00 000E00 02000B 003\r\n", result.Out);
    }

    [Fact]
    public void ExportsMatchingFilesWithInfFilesAndSearchesAcrossImagesNarrowedByDirectoryAndSide()
    {
        using var run = new ToolRun();
        byte[] disk = Side("DISK", 0, 0, 10, new DfsFile("BOOT", '$', 0x1900, 0x8023, Bytes("CHAIN\"GAME\"\r"), 2),
                                           new DfsFile("GAME", '$', 0x1900, 0x1900, Hello, 3),
                                           new DfsFile("GAMEDAT", 'D', 0x3000, 0x3000, Bytes("DATA"), 4));
        run.Write("one.ssd", disk);
        run.Write("two.dsd", DoubleSided(disk, Side("BACK", 0, 0, 10, new DfsFile("GAMEDAT", 'D', 0, 0, Hello, 2))));

        var export = run.Run(ToolRun.ReadDiskImage, "--export=BOOT,GAM*", "--directory=$", "one.ssd");
        var search = run.Run(ToolRun.ReadDiskImage, "--search=GAME", "--directory=D", "*.?sd");
        var sideOne = run.Run(ToolRun.ReadDiskImage, "--search=GAME", "--side=1", "two.dsd");

        Assert.Equal(Bytes("CHAIN\"GAME\"\r"), run.Read("0_$.BOOT"));
        Assert.Equal("$.BOOT 001900 008023 00000C\n", run.ReadText("0_$.BOOT.INF"));
        Assert.Equal(Hello, run.Read("0_$.GAME"));
        Assert.False(run.Exists("0_D.GAMEDAT"));
        Assert.Contains("exported 2 files", export.Out);
        Assert.Contains("Search terms matched 3 files\r\n", search.Out);
        Assert.Contains("Search term \"D.GAME\" matched file :0.D.GAMEDAT in " + Path.Combine(run.Folder, "one.ssd"), search.Out);
        Assert.Contains("Search term \"D.GAME\" matched file :2.D.GAMEDAT in " + Path.Combine(run.Folder, "two.dsd"), search.Out);
        Assert.Contains("Search terms matched 1 file\r\nSearch term \"GAME\" matched file :2.D.GAMEDAT in ", sideOne.Out);
    }

    [Fact]
    public void ExportFromTheSecondSideFollowsTheInterleavedTracks()
    {
        using var run = new ToolRun();
        byte[] contents = Enumerable.Range(0, 600).Select(i => (byte)i).ToArray();
        run.Write("two.dsd", DoubleSided(Side("FRONT", 0, 0, 20, new DfsFile("F", '$', 0, 0, new byte[600], 9)),
                                         Side("BACK", 0, 0, 20, new DfsFile("LONG", '$', 0, 0, contents, 9))));

        var result = run.Run(ToolRun.ReadDiskImage, "--export=LONG", "--info", "--fpos", "two.dsd");

        Assert.Contains("$.LONG          000000 000000 000258 009 (fpos: 001300)", result.Out);
        Assert.Equal(contents, run.Read("2_$.LONG"));
    }

    [Fact]
    public void SearchPatternsMatchWithWildcardsOrAsText()
    {
        using var run = new ToolRun();
        run.Write("disk.ssd", Side("DISK", 0, 0, 8, new DfsFile("HELLO", '$', 0, 0, Hello, 2), new DfsFile("HELP", '$', 0, 0, Hello, 3),
                                                   new DfsFile("SHELL", '$', 0, 0, Hello, 4), new DfsFile("LOG", '$', 0, 0, Hello, 5)));

        var result = run.Run(ToolRun.ReadDiskImage, "--search=h?lp,*LO,ell", "disk.ssd");

        Assert.Contains("Search terms matched 3 files\r\n", result.Out);
        Assert.Contains("Search term \"ell\" matched file :0.$.  HELLO", result.Out);
        Assert.Contains("Search term \"h?lp\" matched file :0.$.   HELP", result.Out);
        Assert.Contains("Search term \"ell\" matched file :0.$.  SHELL", result.Out);
    }

    [Fact]
    public void DeclinedExportOverwriteKeepsTheExistingFile()
    {
        using var run = new ToolRun();
        run.Write("disk.ssd", Side("DISK", 0, 0, 4, new DfsFile("HELLO", '$', 0x1900, 0x1900, Hello, 2)));
        run.Write("0_$.HELLO", Bytes("KEEP ME"));
        run.Write("0_$.HELLO.INF", Bytes("$.HELLO 000000 000000 000007\n"));

        var result = run.RunAnswering('N', ToolRun.ReadDiskImage, "--export=HELLO", "disk.ssd");

        Assert.Equal(0, result.ExitCode);
        Assert.Contains("Skipped exporting :0.$.HELLO", result.Out);
        Assert.Equal("KEEP ME", run.ReadText("0_$.HELLO"));
        Assert.Equal("$.HELLO 000000 000000 000007\n", run.ReadText("0_$.HELLO.INF"));
    }

    [Fact]
    public void CatalogueDumpShowsBothCatalogueSectors()
    {
        using var run = new ToolRun();
        run.Write("cat.ssd", Side("CATALOGUE12", 5, 0, 4, new DfsFile("HELLO", '$', 0x1900, 0x1900, Hello, 2)));

        var result = run.Run(ToolRun.ReadDiskImage, "-c", "cat.ssd");

        Assert.Contains("cat.ssd      - CATALOGUE12  :0 T00/S00 (000)\r\n000000  C  A  T  A  L  O  G  U  H  E  L  L  O", result.Out);
        Assert.Contains("cat.ssd      - CATALOGUE12  :0 T00/S01 (001)\r\n000000  E  1  2    05 08 00 04 00 19 00 19 0B 00 00 02", result.Out);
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
