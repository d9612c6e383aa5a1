namespace NorraTia.Services;

/// <summary>One kind of junk the cleaner measures and removes: folders and files, or its own measure and clean.</summary>
public sealed class JunkCategory
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string[]? Folders { get; set; }
    /// <summary>Single files (full paths) that belong to the category.</summary>
    public string[]? Patterns { get; set; }
    public bool RecurseFiles { get; set; }
    public bool DefaultOn { get; set; }
    /// <summary>
    /// When set, it replaces measuring Folders and Patterns. CustomClean likewise replaces cleaning
    /// and returns bytes recovered.
    /// </summary>
    public Func<long>? CustomSize { get; set; }
    public Func<Action<string>, long>? CustomClean { get; set; }
}
