namespace NorraTia;

/// <summary>A registry entry the scanner found pointing at something that is gone.</summary>
public class RegistryIssue
{
    public string Category { get; set; } = "";
    /// <summary>
    /// This is a registry key path, or the .lnk file path for shortcut issues.
    /// </summary>
    public string KeyPath { get; set; } = "";
    public string ValueName { get; set; } = "";
    public string Description { get; set; } = "";
}
