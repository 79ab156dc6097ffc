namespace BBCMicroLibrary;

/// <summary>Exit, Continue</summary>
public enum FailureAction 
{ 
    /// <summary>Continue the compilation and miss off the files that fail if you use wildcards, delete all the compiled files if specific files are used. This is the default.</summary>
    Continue,
    /// <summary>Stop the compilation, delete all the compiled files.</summary>
    Exit
}
