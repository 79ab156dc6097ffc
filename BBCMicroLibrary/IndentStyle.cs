namespace BBCMicroLibrary;

/// <summary>None, BBCOriginal, BBCForWindows</summary>
public enum IndentStyle
{
    /// <summary>No indents added to code</summary>
    None, 
    /// <summary>Original BBC Micro method of adding indents</summary>
    BBCOriginal, 
    /// <summary>BBC BASIC for windows/SDL method of adding indents</summary>
    BBCForWindows
}
