namespace BBCMicroLibrary;

/// <summary>Invalid, Exists, DoesNotExist, Wildcard, NoPermission, BadArgument</summary>
public enum FilePathValidity 
{
    /// <summary>This file path is not valid</summary>
    Invalid, 
    /// <summary>The file path is an existing file</summary>
    Exists, 
    /// <summary>The file path is for a file that does not exist</summary>
    DoesNotExist, 
    /// <summary>This file path contains wildcards</summary>
    Wildcard, 
    /// <summary>You do not have permission to access this file</summary>
    NoPermission, 
    /// <summary>An argument was not recognised as valid for this tool</summary>
    BadArgument
}
