namespace BBCMicroLibrary;

/// <summary>PlainText, HTML, BBCode</summary>
public enum FileFormat 
{
    /// <summary>
    /// PlainText is value zero, so an unset format is plain text.
    /// </summary>
    PlainText, 
    HTML, 
    BBCode 
}
