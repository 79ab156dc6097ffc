using System.Diagnostics;

namespace BBCMicroTools.Tests;

/// <summary>
/// A folder of the test's own, where the test writes its input files and runs a tool as a
/// process, the way its users run it.
/// </summary>
public sealed class ToolRun : IDisposable
{
    public const string BasicToText = "BBCBasicToText", DataFileToText = "BBCDataFileToText", ReadDiskImage = "BBCReadDiskImage";

    public string Folder { get; }

    public ToolRun()
    {
        Folder = Directory.CreateTempSubdirectory("bbc").FullName;
    }

    public string Write(string name, byte[] bytes)
    {
        string path = Path.Combine(Folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public byte[] Read(string name) => File.ReadAllBytes(Path.Combine(Folder, name));

    public string ReadText(string name) => File.ReadAllText(Path.Combine(Folder, name));

    public bool Exists(string name) => File.Exists(Path.Combine(Folder, name));

    /// <summary>Runs the tool with no console input; the result holds its exit code and all it wrote.</summary>
    public Result Run(string tool, params string[] args) => Start(tool, args, null);

    /// <summary>Runs the tool with the stand-ins of stubs/ first on its PATH.</summary>
    public Result RunWithStubs(string tool, params string[] args)
    {
        string stubs = Path.Combine(AppContext.BaseDirectory, "stubs");
        return Start(tool, args, stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    private Result Start(string tool, string[] args, string? path)
    {
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, tool + ".dll"));
        foreach (string arg in args)
        {
            psi.ArgumentList.Add(arg);
        }
        if (path != null)
        {
            psi.Environment["PATH"] = path;
        }
        using Process process = Process.Start(psi)!;
        process.StandardInput.Close();
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return new Result(process.ExitCode, output, error.Result);
    }

    /// <summary>
    /// Runs the tool in a terminal of its own (through script), and presses the key at each
    /// Yes/No/All prompt, so the overwrite question is answered as a user answers it.
    /// </summary>
    public Result RunAnswering(char key, string tool, params string[] args)
    {
        string command = "dotnet " + string.Join(' ', new[] { Path.Combine(AppContext.BaseDirectory, tool + ".dll") }.Concat(args).Select(a => "'" + a + "'"));
        var psi = new ProcessStartInfo("script", ["-qfec", command, "/dev/null"]) { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardInput = true };
        psi.Environment["TERM"] = "dumb";
        using Process process = Process.Start(psi)!;
        var output = new System.Text.StringBuilder();
        var reader = Task.Run(() =>
        {
            int c;
            while ((c = process.StandardOutput.Read()) >= 0)
            {
                lock (output) { output.Append((char)c); }
            }
        });
        // The tool drops keys typed before its prompt, and the terminal echoes a key pressed
        // before the tool reads the console, so the key is pressed after the prompt shows, again
        // until the tool ends the prompt's line with its answer.
        DateTime deadline = DateTime.Now.AddMinutes(1);
        while (!process.WaitForExit(200))
        {
            if (DateTime.Now > deadline)
            {
                process.Kill(true);
            }
            string sofar;
            lock (output) { sofar = System.Text.RegularExpressions.Regex.Replace(output.ToString(), @"\x1b(\[[0-9;?]*)?[A-Za-z=>]", ""); }
            string[] afterPrompts = sofar.Split("ll) : ")[1..];
            if (afterPrompts.Any(part => !part.Contains('\n')))
            {
                process.StandardInput.Write(key);
                process.StandardInput.Flush();
            }
        }
        reader.Wait();
        return new Result(process.ExitCode, output.ToString(), "");
    }

    public void Dispose()
    {
        Directory.Delete(Folder, true);
    }

    public record Result(int ExitCode, string Out, string Err)
    {
        public string All => Out + Err;
    }
}
