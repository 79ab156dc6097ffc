using Xunit;
using static BBCMicroTools.Tests.Samples;

namespace BBCMicroTools.Tests;

public class BasicToTextTests
{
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
    public void FindsAnInputInAFolderWhoseNameHasADot()
    {
        using var run = new ToolRun();
        run.Write("my.dir/prog.bbc", Acorn((10, "\xe0")));

        var result = run.Run(ToolRun.BasicToText, "my.dir/prog.bbc");

        Assert.Contains("found 1 file matching prog.bbc", result.Out);
        Assert.Contains("   10 END\r\n", result.Out);
    }
}
