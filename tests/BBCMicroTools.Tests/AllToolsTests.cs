using Xunit;
using static BBCMicroTools.Tests.Samples;

namespace BBCMicroTools.Tests;

public class AllToolsTests
{
    [Theory]
    [InlineData(ToolRun.BasicToText, "--help", "Displaying help")]
    [InlineData(ToolRun.DataFileToText, "/h", "Displaying help")]
    [InlineData(ToolRun.ReadDiskImage, "--bogus", "Unrecognized qualifier, --bogus")]
    [InlineData(ToolRun.BasicToText, "-q", "Unrecognized qualifier in -q")]
    [InlineData(ToolRun.DataFileToText, "", "Please specify the input file")]
    [InlineData(ToolRun.ReadDiskImage, "missing.ssd", "Input file path missing.ssd does not exist")]
    [InlineData(ToolRun.BasicToText, "in.bbc out.txt more.txt", "Too many arguments: more.txt")]
    [InlineData(ToolRun.DataFileToText, "in.bbc out.txt more.txt", "Too many arguments: more.txt")]
    [InlineData(ToolRun.ReadDiskImage, "in.ssd out.txt more.txt", "Too many arguments: more.txt")]
    public void HelpAndBadCommandLinesShowTheHelpAndTheReasonAndExit160(string tool, string args, string reason)
    {
        using var run = new ToolRun();
        run.Write("in.bbc", Acorn((10, "\xe0")));
        run.Write("in.ssd", Side("EMPTY", 0, 0, 2));
        run.Write("out.txt", []);
        run.Write("more.txt", []);

        var result = run.Run(tool, args.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        Assert.Equal(160, result.ExitCode);
        Assert.Contains(tool + " [options] source [destination]", result.Err);
        Assert.Contains(reason, result.Err);
    }

    [Fact]
    public void OpenInBrowserHandsTheOutputFilesToTheBrowserStart()
    {
        using var run = new ToolRun();
        run.Write("scores", Data("ALICE"));

        var toFile = run.RunWithStubs(ToolRun.DataFileToText, "-o", "scores", "scores.html");
        var toConsole = run.RunWithStubs(ToolRun.DataFileToText, "--open-in-browser", "scores");

        Assert.Contains($"cmd stand-in: the browser would open {Path.Combine(run.Folder, "scores.html")} (exists)", toFile.Out);
        Assert.Contains("No output files were created so the browser will not be launched", toConsole.Err);
        Assert.DoesNotContain("cmd stand-in", toConsole.All);
    }
}
