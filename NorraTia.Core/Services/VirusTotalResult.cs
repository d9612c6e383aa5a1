/*
 * Holds the outcome of looking up one file by hash: verdict counts, per-engine detections, an
 * optional error and a display Summary derived from them.
 */
namespace NorraTia.Services;

using global::App.Resources;

public sealed class VirusTotalResult
{
    public string FilePath { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public bool Found { get; set; }
    public int Malicious { get; set; }
    public int Suspicious { get; set; }
    public int Harmless { get; set; }
    public int Undetected { get; set; }
    /// <summary>
    /// Recomputed on every read; for example 3+1+60+8 gives 72.
    /// </summary>
    public int Total => Malicious + Suspicious
        + Harmless + Undetected;
    public DateTime? LastAnalysis { get; set; }
    public string? Error { get; set; }

    public List<(string Engine, string Result)>
        Detections { get; set; } = new();

    /// <summary>
    /// Error takes precedence. Otherwise a file that was not found gets a fixed message, and a
    /// found file shows Malicious, a separator and Total, for example 3 and 72.
    /// </summary>
    public string Summary => !string.IsNullOrEmpty(Error)
        ? Error
        : !Found
            ? StringTable.uH()
            : $"{Malicious}" + StringTable.SP()
                + Total + StringTable.uh();
}
