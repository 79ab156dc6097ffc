namespace BBCMicroLibrary;

/// <summary>BBCBasic file format.  One of Invalid, Acorn, WindowsOrSDL, WindowsOrSDLWithoutLineNumbers</summary>
public enum BasicFileFormat 
{
    /// <summary>This is not a valid BBC Basic file</summary>
    Invalid, 
    /// <summary>This is Acorn file format, stored in Acorn's DOS with lines in whatever order</summary>
    Acorn, 
    /// <summary>This is From Windows/SDL version of BBC BASIC for SDL 2.0 and it is in line number order</summary>
    WindowsOrSDL, 
    /// <summary> 
    /// Some sources claim that bbc basic source is a windows/SDL file without line numbers embedded, whilst
    /// others claim that it is a special format. Given that I can't find any direct ans sure evidence about
    /// this format, I decided to not implement it and check instead for special lines at the start of the 
    /// code that indicate that the source is a windows basic file without line numbers embedded in the file.
    /// </summary> 
    WindowsOrSDLWithoutLineNumbers 
}
