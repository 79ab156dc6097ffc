using System.Text.RegularExpressions;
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
    [InlineData(ToolRun.BasicToText, "in.bbc out.ssd", "The output file extension cannot contain wildcards")]
    [InlineData(ToolRun.DataFileToText, "in.bbc *.h?ml", "The output file extension cannot contain wildcards")]
    [InlineData(ToolRun.ReadDiskImage, "in.ssd a*.html", "Wildcard output must be of the form *.<extension>")]
    [InlineData(ToolRun.DataFileToText, "-a -x in.bbc", "Hex dump and ASII dump are mutually exclusive")]
    [InlineData(ToolRun.ReadDiskImage, "--side=3 in.ssd", "Valid values for --side are 0, 1, or *, but you used 3")]
    [InlineData(ToolRun.ReadDiskImage, "--directory= in.ssd", "Please provide required directory letters")]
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

    [Theory]
    [InlineData(ToolRun.BasicToText, "prog.bbc", "   10 END")]
    [InlineData(ToolRun.DataFileToText, "scores", "    1:    Int:            5")]
    [InlineData(ToolRun.ReadDiskImage, "disk.ssd", "DISK         (00)")]
    public void AbsoluteInputAndOutputPathsAreReadAsPaths(string tool, string input, string listed)
    {
        using var run = new ToolRun();
        run.Write("prog.bbc", Acorn((10, "\xe0")));
        run.Write("scores", Data(5));
        run.Write("disk.ssd", Side("DISK", 0, 0, 2));

        var result = run.Run(tool, Path.Combine(run.Folder, input), Path.Combine(run.Folder, "out.txt"));

        Assert.Equal(0, result.ExitCode);
        Assert.Contains(listed, run.ReadText("out.txt"));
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

    [Fact]
    public void AnExistingOutputIsAskedAboutAllStopsAskingAndForceOverwritesWithoutAsking()
    {
        using var run = new ToolRun();
        run.Write("a.bbc", Acorn((10, "\xe0")));
        run.Write("b.bbc", Acorn((20, "\xe0")));
        run.Write("a.bbc.txt", Bytes("OLD"));
        run.Write("b.bbc.txt", Bytes("OLD"));
        run.Write("scores", Data(5));
        run.Write("scores.txt", Bytes("OLD"));

        var all = run.RunAnswering('A', ToolRun.BasicToText, "*.bbc", "*.txt");
        var forced = run.Run(ToolRun.DataFileToText, "--force", "scores", "scores.txt");

        Assert.Single(Regex.Matches(all.Out, "Do you want to overwrite the existing file"));
        Assert.Contains("   10 END", run.ReadText("a.bbc.txt"));
        Assert.Contains("   20 END", run.ReadText("b.bbc.txt"));
        Assert.Equal(0, forced.ExitCode);
        Assert.Contains("Output file overwriting " + Path.Combine(run.Folder, "scores.txt"), forced.Err);
        Assert.Contains("    1:    Int:            5", run.ReadText("scores.txt"));
    }
}
