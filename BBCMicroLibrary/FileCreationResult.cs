namespace BBCMicroLibrary;

/// <summary>DoNotOverwrite, Created, NoConflict, OverwriteExisting, OverwriteAll, UsingConsole, Failure</summary>
public enum FileCreationResult
{
    /// <summary>
    /// DoNotOverwrite is value zero, so an unset result means no overwrite.
    /// </summary>
    DoNotOverwrite, 
    Created, 
    NoConflict, 
    OverwriteExisting, 
    OverwriteAll,
    UsingConsole,
    Failure,
    /// <summary>Never returned by the library, whose Escape at the prompt exits instead</summary>
    UserCancelled
}
