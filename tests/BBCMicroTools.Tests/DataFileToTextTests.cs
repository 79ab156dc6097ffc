using Xunit;
using static BBCMicroTools.Tests.Samples;

namespace BBCMicroTools.Tests;

public class DataFileToTextTests
{
    [Fact]
    public void ListsStringsIntegersAndRealsFourToARow()
    {
        using var run = new ToolRun();
        run.Write("scores", Data("ALICE", 1234, new byte[] { 0x81, 0, 0, 0, 0 }, -5, "BOB"));

        var result = run.Run(ToolRun.DataFileToText, "scores");

        Assert.Equal(0, result.ExitCode);
        Assert.Contains("    1: String:        ALICE    2:    Int:         1234    3:  Float:            1    4:    Int:           -5\r\n"
                        + "    5: String:          BOB\r\n", result.Out);
        Assert.Contains("BBCDataFileToText Success", result.Out);
    }
}
