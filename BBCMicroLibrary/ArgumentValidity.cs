namespace BBCMicroLibrary;

/// <summary>Valid, Invalid, UnkownArgument,TooManyArguments, ValidWithWildcards</summary>
public enum ArgumentValidity
{
    /// <summary>The argument was invalid</summary>
    Invalid, 
    /// <summary>Argument was valid</summary>
    Valid, 
    /// <summary>The argument contained wildcards and was valid</summary>
    ValidWithWildcards, 
    /// <summary>An argument was not recognised as valid for this tool</summary>
    UnkownArgument,
    /// <summary>This tool takes a certain amount of arguments and an extra one was provided</summary>
    TooManyArguments
}
