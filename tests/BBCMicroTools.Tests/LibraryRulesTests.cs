using BBCMicroLibrary;
using Xunit;

namespace BBCMicroTools.Tests;

/// <summary>
/// The library's rules called as the tools call them, in one class, since they share the
/// console and the library's state.
/// </summary>
public sealed class LibraryRulesTests : IDisposable
{
    private readonly StringWriter output = new();

    public LibraryRulesTests()
    {
        Console.SetOut(output);
    }

    public void Dispose()
    {
        BBCUtils.CtrCPressed = false;
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
    }

    [Fact]
    public void CtrlCStopsTheRunAtTheNextOutputNamingTheFileInProgress()
    {
        BBCUtils.SetInputFileInProgress("/disks/games.ssd", 12, 3);
        BBCUtils.WriteString("   10 PRINT", ConsoleColor.White, FileFormat.PlainText);

        BBCUtils.CtrlCHandler(null, null);
        BBCUtils.FlushStringBuilder(suppressExitOnCtrlC: true);

        Assert.StartsWith("   10 PRINT\nInterrupted by Ctrl-C processing file  3/12, /disks/games.ssd\r\n", output.ToString());
    }

    [Theory]
    [InlineData(true, true, 'Y', FileCreationResult.OverwriteExisting)]
    [InlineData(true, true, 'N', FileCreationResult.DoNotOverwrite)]
    [InlineData(true, true, 'A', FileCreationResult.OverwriteAll)]
    [InlineData(true, false, '\0', FileCreationResult.OverwriteAll)]
    [InlineData(false, true, '\0', FileCreationResult.NoConflict)]
    public void AnExistingFileIsOverwrittenOnYesOrAllOrWhenNotAsking(bool exists, bool prompt, char answer, FileCreationResult expected)
    {
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        if (exists)
        {
            File.WriteAllText(file, "OLD");
        }
        char response = '\0';

        FileCreationResult decision = BBCUtils.CheckForOvewriteAndReturnDecision(file, "Output file", prompt, ref response, answer);

        File.Delete(file);
        Assert.Equal(expected, decision);
    }

    [Fact]
    public void AnInputInTheCurrentFolderOrUnderARelativeFolderIsFound()
    {
        string name = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(name);
        File.WriteAllText(Path.Combine(name, "prog.bbc"), "");
        File.WriteAllText(name + ".bbc", "");
        try
        {
            string[] underFolder = BBCUtils.GetInputFileList(Path.Combine(name, "*.bbc"), FileFormat.PlainText, false, out _, out _, out _);
            string[] plainName = BBCUtils.GetInputFileList(name + ".bbc", FileFormat.PlainText, false, out _, out _, out _);

            Assert.Equal([Path.GetFullPath(Path.Combine(name, "prog.bbc"))], underFolder);
            Assert.Equal([Path.GetFullPath(name + ".bbc")], plainName);
        }
        finally
        {
            Directory.Delete(name, true);
            File.Delete(name + ".bbc");
        }
    }

    [Theory]
    [InlineData("out/*.html", FileFormat.HTML, "out/a.bbc.html")]
    [InlineData("out/list.htm", FileFormat.HTML, "out/list.html")]
    [InlineData("out/", FileFormat.PlainText, "out/a.bbc.txt")]
    public void TheOutputNameComesFromTheDestinationTheInputAndTheFormat(string destination, FileFormat format, string expected)
    {
        string name = BBCUtils.GenerateSafeOutputFileNameAndExtensionFromWildcard(destination, "a.bbc", format, out _, out _);

        Assert.Equal(expected, name);
    }
}
