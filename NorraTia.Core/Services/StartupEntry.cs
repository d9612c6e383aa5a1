namespace NorraTia.Services;

/// <summary>A program Windows starts when the user signs in: one value of a Run key.</summary>
public sealed class StartupEntry
{
    public string Name { get; set; } = "";
    public string Command { get; set; } = "";
    /// <summary>"HKCU" (this user) or "HKLM" (every user).</summary>
    public string Hive { get; set; } = "HKCU";
    /// <summary>The Run key below the hive that holds the value.</summary>
    public string KeyPath { get; set; } = "";
    /// <summary>
    /// Read from the StartupApproved state. RunOnce entries have no state and are always read as
    /// on.
    /// </summary>
    public bool Enabled { get; set; } = true;
}
