namespace BBCMicroLibrary;

/// <summary>SingleOutput, ForkToStderr</summary>
public enum OutputFork
{
    /// <summary>Output only to STDOUT, even verbose/debug output and errors are sent here if they are output.</summary>
    SingleOutput, 
    /// <summary>Output showing the status of compilation etc. is in `Tool.Output`, and is sent to STDOUT, errors are in `Tool.ErrorOutput` and are sent to STDERR. </summary>
    ForkToStderr
}
