namespace NorraTia.Services;

/// <summary>Display texts of the Core services that have no string-table entry.</summary>
public static class Strings
{
    public const string FontNoFile = "(no file)";
    public const string FontScopeUser = "This user";
    public const string FontScopeMachine = "All users";
    public const string FontStatusOrphaned = "File missing";
    public const string FontStatusProtected = "Needed by Windows";
    public const string FontStatusWorking = "OK";
    /// <summary>
    /// This text and Files are fragments joined around a count, hence the surrounding spaces.
    /// </summary>
    public const string ScanDuplicatesProgress = "Comparing ";
    public const string Files = " files";
}
