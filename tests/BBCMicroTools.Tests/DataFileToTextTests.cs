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

    [Fact]
    public void DumpsInHexOrAsciiAndReadsADamagedFileAsDataOnlyWhenForced()
    {
        using var run = new ToolRun();
        run.Write("scores", Data("AB", 1));
        run.Write("damaged", [.. Data(2), 0x07, .. Data("C")]);

        var hex = run.Run(ToolRun.DataFileToText, "--hex", "scores");
        var ascii = run.Run(ToolRun.DataFileToText, "-a", "scores");
        var notData = run.Run(ToolRun.DataFileToText, "damaged");
        var forced = run.Run(ToolRun.DataFileToText, "--data", "damaged");

        Assert.Contains("000000 00 02 42 41 40 00 00 00 01\n", hex.Out);
        Assert.Contains("00000000:  00 02  B  A  @ 00 00 00 01\n", ascii.Out);
        Assert.Contains("damaged is not BBC BASIC PRINT# data file. \nTry --hex or --ascii to dump as hex or ASCII", notData.Out);
        Assert.DoesNotContain("Int:", notData.Out);
        Assert.Contains("    1:    Int:            2    3: String:            C", forced.Out);
        Assert.Contains("BBCDataFileToText Success", forced.Out);
    }

    [Fact]
    public void DecodesRealsWithTheirSignExponentAndMantissa()
    {
        using var run = new ToolRun();
        run.Write("reals", Data(new byte[] { 0x82, 0xa0, 0, 0, 0 }, new byte[] { 0x82, 0x49, 0x0f, 0xda, 0xa2 }, new byte[] { 0x80, 0, 0, 0, 0 }, new byte[] { 0x8b, 0x7a, 0, 0, 0 }));

        var result = run.Run(ToolRun.DataFileToText, "reals");

        Assert.Contains("    1:  Float:         -2.5    2:  Float:    3.1415927    3:  Float:          0.5    4:  Float:         2000\r\n", result.Out);
    }
}
