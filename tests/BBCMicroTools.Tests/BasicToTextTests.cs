using Xunit;
using static BBCMicroTools.Tests.Samples;

namespace BBCMicroTools.Tests;

public class BasicToTextTests
{
    private static readonly byte[] Loop = Acorn((10, "\xe3 I=1 \xb8 3"), (20, "\xf1 \"A\x07\""), (30, "\xed"));

    [Fact]
    public void ListsAnAcornProgramWithLineNumbersKeywordsAndIndents()
    {
        using var run = new ToolRun();
        run.Write("prog.bbc", Acorn((10, "\xe3 I=1 \xb8 3"), (20, "\xf1 \"HELLO\";I"), (30, "\xed"), (40, "\xf4 PRINT \xf1"), (1000, "\xe0")));

        var result = run.Run(ToolRun.BasicToText, "prog.bbc");

        Assert.Equal(0, result.ExitCode);
        Assert.Contains("   10 FOR I=1 TO 3\r\n   20   PRINT \"HELLO\";I\r\n   30 NEXT\r\n   40 REM PRINT  F1\r\n 1000 END\r\n", result.Out);
        Assert.Contains("dialect Acorn", result.Out);
    }

    [Fact]
    public void ListsAWindowsProgramAndDecodesTheGotoLineNumber()
    {
        using var run = new ToolRun();
        run.Write("win.bbc", Windows((10, "\xf5"), (20, "\xf1 \"X\""), (30, "\xfd A"), (40000, "\xe5\x8d\x4c\x40\x5c")));
        run.Write("nonum.bbc", Windows((0, "\xf1 \"A\""), (0, "\xe0")));

        var numbered = run.Run(ToolRun.BasicToText, "win.bbc");
        var unnumbered = run.Run(ToolRun.BasicToText, "nonum.bbc");

        Assert.Contains("   10 REPEAT\r\n   20   PRINT \"X\"\r\n   30 UNTIL A\r\n40000 GOTO 40000\r\n", numbered.Out);
        Assert.Contains("dialect WindowsOrSDL\r\n", numbered.Out);
        Assert.Contains("processing 1/1, " + Path.Combine(run.Folder, "nonum.bbc") + "\r\n PRINT \"A\"\r\n END\r\n", unnumbered.Out);
    }

    [Fact]
    public void WritesTextHtmlAndBBCodeFilesAndOneOutputPerInputForAWildcard()
    {
        using var run = new ToolRun();
        run.Write("a.bbc", Loop);
        run.Write("b.bbc", Acorn((10, "\xe0")));

        run.Run(ToolRun.BasicToText, "a.bbc", "out.txt");
        run.Run(ToolRun.BasicToText, "a.bbc", "out.bbcode");
        var wildcard = run.Run(ToolRun.BasicToText, "*.bbc", "*.html");

        Assert.Contains("   20   PRINT \"A 07\"\r\n", run.ReadText("out.txt"));
        Assert.Contains("[color=DarkCyan]PRINT[/color]", run.ReadText("out.bbcode"));
        Assert.StartsWith("<!DOCTYPE html>", run.ReadText("a.bbc.html"));
        Assert.Contains("<span style=\"color:Cyan;\">PRINT</span>", run.ReadText("a.bbc.html"));
        Assert.Contains("<span style=\"color:Cyan;\">END", run.ReadText("b.bbc.html"));
        Assert.Contains("produced results for 2", wildcard.Out);
    }

    [Fact]
    public void ListingOptionsDropNumbersAndIndentsKeepTheLoopEndIndentedAndKeepRawBytesInAFile()
    {
        using var run = new ToolRun();
        run.Write("loop.bbc", Loop);

        var acornIndent = run.Run(ToolRun.BasicToText, "-a", "loop.bbc");
        var plain = run.Run(ToolRun.BasicToText, "--suppress-line-numbers", "--noindent", "loop.bbc");
        run.Run(ToolRun.BasicToText, "-b", "loop.bbc", "raw.txt");
        var escapedOnConsole = run.Run(ToolRun.BasicToText, "--noescape", "loop.bbc");

        Assert.Contains("   10 FOR I=1 TO 3\r\n   20   PRINT \"A 07\"\r\n   30   NEXT\r\n", acornIndent.Out);
        Assert.Contains("\r\n FOR I=1 TO 3\r\n PRINT \"A 07\"\r\n NEXT\r\n", plain.Out);
        Assert.Contains("   20   PRINT \"A\x07\"\r\n", run.ReadText("raw.txt"));
        Assert.Contains("   20   PRINT \"A 07\"\r\n", escapedOnConsole.Out);
    }

    [Fact]
    public void ShowsPlainTextDecodesDataDumpsOtherBinaryAndTheBytesPastAProgram()
    {
        using var run = new ToolRun();
        run.Write("notes", Bytes("hello\r\nworld\r\n"));
        run.Write("scores", Data("ALICE", 7));
        run.Write("blob", [0x02, 0x41, 0x00, 0xfe]);
        run.Write("vars.bbc", [.. Acorn((10, "\xe0")), 0x01, 0x41]);

        string Listing(string file) => run.Run(ToolRun.BasicToText, file).All;

        Assert.Contains("It appears to be a plain text file", Listing("notes"));
        Assert.Contains("hello\r\nworld", Listing("notes"));
        Assert.Contains("    1: String:        ALICE    2:    Int:            7", Listing("scores"));
        Assert.Contains("Instead of 0x0D it begins with 0x02", Listing("blob"));
        Assert.Contains("00000000:  02  A 00 FE\n", Listing("blob"));
        Assert.Contains("   10 END\r\nFound 2 bytes of data past end of BASIC program\r\n00000000:  01  A\n", Listing("vars.bbc"));
    }

    [Fact]
    public void TakesManyInputsAndCountsWhatItProcessedIgnoredExcludedAndProduced()
    {
        using var run = new ToolRun();
        run.Write("a.bbc", Loop);
        run.Write("sub/b.bbc", Loop);
        run.Write("old.bbc", Loop);
        run.Write("notes.txt", Bytes("text"));
        run.Write("page.html", Bytes("<p>"));
        run.Write("empty.bbc", []);

        var result = run.Run(ToolRun.BasicToText, "--recursive", "--exclude=zz,old", "*");

        Assert.Contains("old.bbc due to --exclude list item \"old\"", result.Out);
        Assert.Contains(Path.Combine(run.Folder, "sub", "b.bbc"), result.Out);
        Assert.Contains("found and processed 6 files, ignored 3, excluded 1, produced results for 2", result.Out);
    }

    [Fact]
    public void FindsAnInputInAFolderWhoseNameHasADot()
    {
        using var run = new ToolRun();
        run.Write("my.dir/prog.bbc", Acorn((10, "\xe0")));

        var result = run.Run(ToolRun.BasicToText, "my.dir/prog.bbc");

        Assert.Contains("found 1 file matching prog.bbc", result.Out);
        Assert.Contains("   10 END\r\n", result.Out);
    }

    [Fact]
    public void ReadsMultiByteAndAmbiguousTokens()
    {
        using var run = new ToolRun();
        run.Write("tokens.bbc", Acorn((10, "\xc8 X \xca"), (20, "\xc9 1: \xc6 B"), (30, "\xcb"), (40, "\xc9 \xc6\x8f"),
                                      (50, "\xc7 A"), (60, "\xce"), (70, "\xc7\x8e \"F\""), (80, "\xc7\x92"), (90, "\xc8\x9f 2"), (100, "\xc8 \"F\"")));

        var result = run.Run(ToolRun.BasicToText, "tokens.bbc");

        Assert.Contains("   10 CASE X OF\r\n   20   WHEN 1: SUM B\r\n   30 ENDCASE\r\n   40 LIST BEAT\r\n   50 WHILE A\r\n   60 ENDWHILE\r\n"
                        + "   70 APPEND \"F\"\r\n   80 EDIT\r\n   90 TEMPO 2\r\n  100 LOAD \"F\"\r\n", result.Out);
    }

    [Fact]
    public void AGotoTokenWithoutItsThreeBytesIsWarnedAboutAndTheListingGoesOn()
    {
        using var run = new ToolRun();
        run.Write("short.bbc", Acorn((10, "\xe5\x8d\x54\x4a"), (20, "\xe0")));

        var result = run.Run(ToolRun.BasicToText, "short.bbc");

        Assert.Contains("Token 0x8d must be followed by three bytes represeting a 'GOTO' line number, at line 10", result.Out);
        Assert.Contains("   20 END\r\n", result.Out);
    }
}
