namespace NorraTia;

/// <summary>Registry exports and restore points taken before NorraTia changes anything.</summary>
public static class RegistryBackup
{
    public static string BackupRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorraTia", "backups");

    /// <summary>
    /// Long and short hive names both count, compared case-insensitively, so "hklm\Software"
    /// qualifies.
    /// </summary>
    private static readonly string[] Roots = { "HKEY_LOCAL_MACHINE", "HKEY_CURRENT_USER", "HKEY_CLASSES_ROOT", "HKEY_USERS", "HKEY_CURRENT_CONFIG", "HKLM", "HKCU", "HKCR", "HKU", "HKCC" };

    /// <summary>
    /// Exports each registry key into its own .reg file in a new timestamped folder under the backups
    /// folder and returns that folder. Paths that are not registry keys (files, shortcuts) are skipped.
    /// </summary>
    public static string ExportKeys(string[] fullKeyPaths, Action<string> log)
    {
        // The timestamp is to the second. Two exports in the same second share a folder and,
        // through /y, overwrite files with the same number.
        string folder = Path.Combine(BackupRoot, "registry-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(folder);

        int n = 0;
        // Paths differing only in case are exported once. n counts only registry paths, so files
        // run 001, 002 and on without gaps.
        foreach (string key in fullKeyPaths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!IsRegistryPath(key)) continue;
            string file = Path.Combine(folder, (++n).ToString("000") + ".reg");
            if (ProcessRunner.Run("reg.exe", $"export \"{key}\" \"{file}\" /y", _ => { }, 30000) == 0)
                log("Backed up " + key);
            else
                log("Could not back up " + key);
        }
        log("Registry backup saved to " + folder);
        return folder;
    }

    private static bool IsRegistryPath(string path)
    {
        int slash = (path ?? "").IndexOf('\\');
        // Without a backslash the whole string is the root, so "HKCU" alone counts. Null gives
        // false.
        string root = slash < 0 ? path ?? "" : path!.Substring(0, slash);
        return Roots.Contains(root, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Creates a System Restore point (Windows allows one every 24 hours unless told otherwise).</summary>
    public static RepairResult CreateRestorePoint(string description, Action<string> log)
    {
        log("Creating a restore point: " + description);
        // Single quotes are doubled for the PowerShell string literal: it's becomes 'it''s'.
        string script = "Enable-ComputerRestore -Drive \"$env:SystemDrive\\\" -ErrorAction SilentlyContinue; " +
                        "Checkpoint-Computer -Description '" + description.Replace("'", "''") + "' -RestorePointType MODIFY_SETTINGS -ErrorAction Stop";
        int code = ProcessRunner.RunPowerShell(script, log, 300000);
        return new RepairResult
        {
            Success = code == 0,
            Message = code == 0 ? "Restore point created." : "Could not create a restore point (System Protection may be off)."
        };
    }
}
