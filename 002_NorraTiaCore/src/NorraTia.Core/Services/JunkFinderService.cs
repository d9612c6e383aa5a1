using System;

namespace NorraTia.Services;

/// <summary>A file or folder location reported by the filesystem locator.</summary>
public sealed class FoundFile
{
    public string Name { get; set; }
    public string Path { get; set; }
    public string Folder { get; set; }
    public bool IsDirectory { get; set; }
    public long Size { get; set; }
    public DateTime Modified { get; set; }
}

/// <summary>Options that control how a junk search is run.</summary>
public sealed class FastFindOptions
{
    public bool IncludeFiles = true;
    public bool IncludeFolders = true;
    public bool MatchFullPath;
}
