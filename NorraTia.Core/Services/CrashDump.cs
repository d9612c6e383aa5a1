using System;

namespace NorraTia.Services;

/// <summary>A crash dump (BSOD report) file found on disk.</summary>
public sealed class CrashDump
{
    /// <summary>
    /// Location of the dump file on disk.
    /// </summary>
    public string Path { get; set; }
    public string Name { get; set; }
    public long Size { get; set; }
    public DateTime Created { get; set; }
}
