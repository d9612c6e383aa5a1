namespace NorraTia.Services;

/// <summary>The state of Windows Update as UpdateRepairService.Diagnose reads it.</summary>
public sealed class UpdateDiagnostics
{
    /// <summary>
    /// Null when the value is missing or cannot be parsed as a date.
    /// </summary>
    public DateTime? LastSuccessfulUpdate { get; set; }
    public string UpdateServiceStatus { get; set; } = "";
    public string BitsServiceStatus { get; set; } = "";
    /// <summary>
    /// Bytes available to the current user on the drive holding the system directory. Stays 0 if it
    /// could not be read.
    /// </summary>
    public long FreeSpaceOnSystemDrive { get; set; }
    public bool RebootPending { get; set; }
}
