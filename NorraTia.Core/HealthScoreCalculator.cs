/*
 * Builds the 0–100 score in two stages. Calculate first gathers the facts, from the update and
 * security services and from the private Read* helpers. A Read* helper returns null when its fact
 * cannot be read. Each fact then passes to a public check method that returns a (Name, Possible,
 * Awarded, Detail) tuple. The check methods take plain values, and WindowsUpdate also takes the
 * current time, so each can be called on its own with chosen inputs. Score turns any list of
 * checks into a percentage.
 */
using System.Text.RegularExpressions;
using NorraTia.Services;

namespace NorraTia;

/// <summary>
/// The 0–100 health score: ten quick checks, each worth a share of the points. Each reads a fact the services
/// already read; a fact that cannot be read (no rights, no SMART data, nothing recorded) is unknown, not a
/// failure: the check keeps its points and its detail says so.
/// </summary>
public static class HealthScoreCalculator
{
    /// <summary>
    /// Bytes in one gibibyte (2^30). It is used for the GB figures in details and for the
    /// temporary-file thresholds.
    /// </summary>
    private const long GB = 1L << 30;

    public static (int Score, List<(string Name, int Possible, int Awarded, string Detail)> Checks) Calculate()
    {
        // Diagnose runs once and supplies both the last update time and the pending-reboot flag.
        var update = UpdateRepairService.Diagnose();
        // Security checks are picked out by Name below. A name missing from the results gives
        // null, which Security scores as unknown.
        var security = SecurityService.RunChecks();

        // The possible points are 15+15+10+10+10+5+15+10+5+5, which is 100, so the score equals
        // the sum of the awarded points.
        var checks = new List<(string Name, int Possible, int Awarded, string Detail)>
        {
            WindowsUpdate(update.LastSuccessfulUpdate, DateTime.Now),
            Security("Antivirus", 15, security.FirstOrDefault(c => c.Name == "Antivirus")),
            Security("Firewall", 10, security.FirstOrDefault(c => c.Name == "Firewall")),
            Security("UAC", 10, security.FirstOrDefault(c => c.Name == "UAC")),
            FreeDiskSpace(ReadSystemDrive()),
            TemporaryFiles(ReadTempSize()),
            DiskHealth(ReadSmart()),
            SystemFiles(ReadCbsLog()),
            StartupPrograms(ReadStartupCount()),
            PendingReboot(update.RebootPending),
        };
        return (Score(checks), checks);
    }

    /// <summary>Awarded points as a share of the possible ones, 0–100.</summary>
    public static int Score(IEnumerable<(string Name, int Possible, int Awarded, string Detail)> checks)
    {
        int possible = checks.Sum(c => c.Possible);
        int awarded = checks.Sum(c => c.Awarded);
        // An empty list gives 0 instead of dividing by zero. Otherwise the result is rounded: 7 of
        // 15 is 46.67, which gives 47.
        return possible == 0 ? 0 : (int)Math.Round(awarded * 100.0 / possible);
    }

    public static (string Name, int Possible, int Awarded, string Detail) WindowsUpdate(DateTime? lastSuccess, DateTime now)
    {
        const string name = "Windows Update";
        if (lastSuccess is not DateTime last)
            return (name, 15, 15, "Windows does not say when updates last installed; not counted.");
        // A last-install time in the future would give a negative span, so the clamp makes it 0
        // and the detail says "today". Days are truncated: 30.9 days counts as 30 and keeps full
        // points, 45 days gives 7 of 15, and 91 days gives 0.
        int days = Math.Max(0, (int)(now - last).TotalDays);
        string when = days == 0 ? "today" : days == 1 ? "yesterday" : days + " days ago";
        if (days <= 30) return (name, 15, 15, "Updates last installed " + when + ".");
        if (days <= 90) return (name, 15, 7, "No updates installed for " + days + " days.");
        return (name, 15, 0, "No updates installed for " + days + " days; Windows Update may be stuck.");
    }

    /// <summary>One of SecurityService's checks; one it could not read (Value "Unknown") keeps its points.</summary>
    public static (string Name, int Possible, int Awarded, string Detail) Security(string name, int possible, SecurityCheck? check)
    {
        if (check == null || check.Value == "Unknown")
            return (name, possible, possible, (check?.Detail ?? "Could not be read").TrimEnd('.') + "; not counted.");
        // A warning gets half the points by integer division, so 15 gives 7 and 10 gives 5. Any
        // level other than Good or Warning gives 0.
        int awarded = check.Level == SecurityLevel.Good ? possible : check.Level == SecurityLevel.Warning ? possible / 2 : 0;
        return (name, possible, awarded, check.Value + ": " + check.Detail);
    }

    public static (string Name, int Possible, int Awarded, string Detail) FreeDiskSpace((string Drive, long Free, long Total)? drive)
    {
        const string name = "Free disk space";
        // The positional pattern fails on null, and a zero total would divide by zero, so both
        // cases count as unknown.
        if (drive is not var (letter, free, total) || total <= 0)
            return (name, 10, 10, "The system drive could not be read; not counted.");
        double percent = free * 100.0 / total;
        string detail = (free / (double)GB).ToString("0.#") + " GB free of " + (total / (double)GB).ToString("0.#")
            + " GB on " + letter + " (" + percent.ToString("0") + " %).";
        // Example: 20 GB free of 200 GB is 10 %, which gets 5 of 10. Anything below 10 % gets 0.
        return (name, 10, percent >= 15 ? 10 : percent >= 10 ? 5 : 0, detail);
    }

    public static (string Name, int Possible, int Awarded, string Detail) TemporaryFiles(long? bytes)
    {
        const string name = "Temporary files";
        if (bytes is not long size)
            return (name, 5, 5, "The temporary folders could not be measured; not counted.");
        string detail = (size / (double)GB).ToString("0.##") + " GB in the temporary folders.";
        // 3 GB of temporary files gets 2 of 5, and 5 GB or more gets 0.
        return (name, 5, size < GB ? 5 : size < 5 * GB ? 2 : 0, detail);
    }

    /// <summary>
    /// SMART from HardwareService.GetSmart. Drives without data (no administrator rights, NVMe, USB) are
    /// unknown; only drives that report attributes are judged.
    /// </summary>
    public static (string Name, int Possible, int Awarded, string Detail) DiskHealth(List<DriveSmartInfo>? drives)
    {
        const string name = "Disk health";
        // A null list counts as empty. Drives without SMART support are dropped before judging.
        var read = (drives ?? new List<DriveSmartInfo>()).Where(d => d.SmartSupported).ToList();
        // With no drive left to judge, the detail uses the first non-empty error message from any
        // drive, including the dropped ones.
        if (read.Count == 0)
            return (name, 15, 15, (drives?.Select(d => d.ErrorMessage).FirstOrDefault(m => !string.IsNullOrEmpty(m))
                ?? "No drive reported SMART data").TrimEnd('.') + "; not counted.");

        // Failing is checked before Warning. One failing drive therefore gives 0 points, and
        // drives that only have warnings go unnamed.
        var failing = read.Where(d => d.Attributes.Any(a => a.Status == "Failing")).Select(d => d.DriveModel).ToList();
        if (failing.Count > 0)
            return (name, 15, 0, string.Join(", ", failing) + " fails its SMART thresholds. Back up your files now.");
        var warning = read.Where(d => d.Attributes.Any(a => a.Status == "Warning")).Select(d => d.DriveModel).ToList();
        if (warning.Count > 0)
            return (name, 15, 7, string.Join(", ", warning) + " reports bad or pending sectors.");
        return (name, 15, 15, "SMART is fine on " + (read.Count == 1 ? read[0].DriveModel : read.Count + " drives") + ".");
    }

    /// <summary>
    /// The last System File Checker result in CBS.log. Each sfc run ends with "[SR] Repairing N components";
    /// after it, "Repairing corrupted file" is a file put back from the store and "Could not reproject
    /// corrupted file" one it could not repair. No such line in the log's tail: unknown.
    /// </summary>
    public static (string Name, int Possible, int Awarded, string Detail) SystemFiles(IReadOnlyList<string>? cbsLines)
    {
        const string name = "System files";
        if (cbsLines == null)
            return (name, 10, 10, "The servicing log (CBS.log) could not be read; not counted.");

        int start = -1, components = 0;
        // The loop scans backwards and stops at the first match, which is the most recent sfc run.
        // components holds that run's count.
        for (int i = cbsLines.Count - 1; i >= 0 && start < 0; i--)
        {
            var m = Regex.Match(cbsLines[i], @"\[SR\] Repairing (\d+) components");
            if (m.Success) { start = i; components = int.Parse(m.Groups[1].Value); }
        }
        if (start < 0)
            return (name, 10, 10, "No System File Checker result in the recent servicing log; not counted.");

        // The date comes from the first ten characters of the line when they parse. Otherwise the
        // detail carries no date.
        string date = cbsLines[start].Length >= 10 && DateTime.TryParse(cbsLines[start][..10], out var d) ? " on " + d.ToString("d") : "";
        var after = cbsLines.Skip(start + 1).ToList();
        // Only lines after that run's start are counted, so earlier runs are ignored. Any file the
        // run could not repair costs all 10 points.
        int broken = after.Count(l => l.Contains("[SR] Could not reproject corrupted file"));
        if (broken > 0)
            return (name, 10, 0, "System File Checker found " + broken + " damaged file(s) it could not repair" + date
                + ". Run DISM /RestoreHealth, then SFC again.");
        // Repaired files keep full points. Only the wording changes, and only when the run
        // reported components and a repair line follows it.
        if (components > 0 && after.Any(l => l.Contains("[SR] Repairing corrupted file")))
            return (name, 10, 10, "System File Checker repaired damaged files" + date + ".");
        return (name, 10, 10, "System File Checker found no damaged files" + date + ".");
    }

    public static (string Name, int Possible, int Awarded, string Detail) StartupPrograms(int? enabled)
    {
        const string name = "Startup programs";
        if (enabled is not int count)
            return (name, 5, 5, "The startup list could not be read; not counted.");
        string detail = count + (count == 1 ? " program starts" : " programs start") + " at sign-in.";
        return (name, 5, count <= 10 ? 5 : count <= 15 ? 3 : 0, detail);
    }

    public static (string Name, int Possible, int Awarded, string Detail) PendingReboot(bool pending) =>
        pending ? ("Pending reboot", 5, 0, "A restart is waiting to finish installing updates.")
                : ("Pending reboot", 5, 5, "No restart is waiting.");

    /// <summary>
    /// Returns the drive letter without its trailing backslash (for example C:), the free space
    /// available to the current user, and the total size. Any exception counts as unknown.
    /// </summary>
    private static (string Drive, long Free, long Total)? ReadSystemDrive()
    {
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
            return (drive.Name.TrimEnd('\\'), drive.AvailableFreeSpace, drive.TotalSize);
        }
        catch { return null; }
    }

    private static long? ReadTempSize()
    {
        // If no junk-cleaner category has the Id temp, the size is unknown.
        var temp = JunkCleanerService.GetCategories().FirstOrDefault(c => c.Id == "temp");
        return temp == null ? null : JunkCleanerService.GetSize(temp);
    }

    private static List<DriveSmartInfo>? ReadSmart()
    {
        try { return HardwareService.GetSmart(); }
        catch { return null; }
    }

    private static int? ReadStartupCount()
    {
        try { return StartupService.CountEnabled(); }
        catch { return null; }
    }

    // The sfc lines of the last 8 MB of %WINDIR%\Logs\CBS\CBS.log; the file is shared with TrustedInstaller.
    private static List<string>? ReadCbsLog()
    {
        string path = Path.Combine(Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows", "Logs", "CBS", "CBS.log");
        try
        {
            // Sharing read, write and delete lets the open succeed while another process holds the
            // log open for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Reading starts 8 MB before the end, or at the start of a smaller file.
            stream.Seek(Math.Max(0, stream.Length - 8 * 1024 * 1024), SeekOrigin.Begin);
            using var reader = new StreamReader(stream);
            var lines = new List<string>();
            // Only [SR] lines are kept. Every pattern that SystemFiles looks for contains that
            // tag.
            for (string? line; (line = reader.ReadLine()) != null;)
                if (line.Contains("[SR]")) lines.Add(line);
            return lines;
        }
        catch { return null; }
    }
}
