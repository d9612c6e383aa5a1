using System;
using System.IO;

namespace NorraTia.Services;

public sealed class FontInfo
{
    public string FamilyName { get; set; }
    public string StyleName { get; set; }
    public string FullName { get; set; }
    public string Version { get; set; }
    public string Copyright { get; set; }
    public string Foundry { get; set; }
    public string RegistryName { get; set; }
    public string RegistryData { get; set; }
    public string FilePath { get; set; }
    public FontScope Scope { get; set; }
    public long FileSize { get; set; }
    public bool FileExists { get; set; }
    public string Format { get; set; }
    public int FaceCount { get; set; }
    public bool IsProtected { get; set; }
    public bool IsWindowsSupplied { get; set; }

    public string FileName => string.IsNullOrEmpty(FilePath) ? Strings.FontNoFile : Path.GetFileName(FilePath);
    public string ScopeText => Scope == FontScope.User ? Strings.FontScopeUser : Strings.FontScopeMachine;
    public bool IsOrphaned => !FileExists;

    public string Status
    {
        get
        {
            if (IsOrphaned) return Strings.FontStatusOrphaned;
            if (IsProtected) return Strings.FontStatusProtected;
            return Strings.FontStatusWorking;
        }
    }

    public string DisplayName =>
        string.IsNullOrEmpty(StyleName) || StyleName.Equals("Regular", StringComparison.OrdinalIgnoreCase)
            ? FamilyName
            : FamilyName + " — " + StyleName;
}
