namespace BBCMicroLibrary;

/// <summary>An SSD or DSD disk.  Most BBC Micro disk files are SSD, this tool also supports DSD files but note that some will treat side 2 as inverted, use -i for this</summary>
public enum DiskType
{
    /// <summary>
    /// SSD comes first, so it is the default for an unset DiskType.
    /// </summary>
    SSD, DSD
}
