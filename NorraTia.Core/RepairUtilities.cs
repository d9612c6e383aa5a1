/*
 * Each public method performs one repair through an external tool, a registry write, file work or
 * a service in NorraTia.Services, and turns the outcome into a RepairResult built by the private
 * helpers. An exit code counts as success only when it is zero, a thrown exception becomes a
 * failed result carrying its message, and Skipped marks work that was not needed. Most methods
 * pass the log callback down, so tool output reaches the screen while the repair runs. The methods
 * share no state and can be called in any order.
 */
using App.Resources;
using NorraTia.Services;

namespace NorraTia;

/// <summary>The one-step repairs of the Repair tools screen. Each logs as it goes and reports how it ended.</summary>
public static class RepairUtilities
{
    /// <summary>
    /// Falls back to the usual Windows folder when the variable is missing; the Windows temp folder
    /// and the hosts file path are both built from it.
    /// </summary>
    private static string WindowsDir() => Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows";
    /// <summary>
    /// Yields a drive with its colon and no backslash, such as "C:", which is the form chkdsk takes
    /// below.
    /// </summary>
    private static string SystemDrive() => Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";

    private static RepairResult Done(string message) => new RepairResult { Success = true, Message = message };
    private static RepairResult Skipped(string message) => new RepairResult { Skipped = true, Message = message }; // the screen reads Success before Skipped
    /// <summary>
    /// Example: code 5 with failed "Could not turn the firewall on" gives "Could not turn the
    /// firewall on (exit code 5)" with Success false, while code 0 gives the done text with Success
    /// true.
    /// </summary>
    private static RepairResult FromExitCode(int code, string done, string failed) =>
        new RepairResult { Success = code == 0, Message = code == 0 ? done : failed + " (exit code " + code + ")" };

    /// <summary>Runs a repair that an existing service already does; it fails only by throwing.</summary>
    private static RepairResult Reuse(Action<Action<string>> repair, Action<string> log, string done)
    {
        try
        {
            // The service writes its own progress through log, so the only failure signal is an
            // exception.
            repair(log);
            return Done(done);
        }
        catch (Exception ex)
        {
            // Only Message is set, so Success and Skipped keep their default values.
            return new RepairResult { Message = ex.Message };
        }
    }

    public static RepairResult ClearTempFiles(Action<string> log)
    {
        // Cleans both the user's temp folder and the Windows temp folder and adds up the byte
        // counts CleanFolder returns; the repair reports success whatever the totals are.
        long freed = JunkCleanerService.CleanFolder(Path.GetTempPath(), log)
                   + JunkCleanerService.CleanFolder(Path.Combine(WindowsDir(), "Temp"), log);
        // Integer division truncates: 1,572,864 bytes shows as 1 MB, and anything under 1,048,576
        // bytes shows as 0 MB.
        return Done("Freed " + freed / 1024 / 1024 + " MB of temporary files.");
    }

    public static RepairResult RunDiskCleanup(Action<string> log)
    {
        const string volumeCaches = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches";
        try
        {
            // Sets StateFlags0001 to 2 on every handler under VolumeCaches, which selects it in
            // preset 0001; a missing key yields no names, so nothing is written.
            using var key = RegistryHelper.Root("HKLM").OpenSubKey(volumeCaches);
            foreach (string handler in key?.GetSubKeyNames() ?? Array.Empty<string>())
                RegistryHelper.Write("HKLM", volumeCaches + "\\" + handler, "StateFlags0001", 2);
        }
        catch (Exception ex)
        {
            // A failed selection is only logged, and the cleanup run below still goes ahead.
            log("Could not select the cleanup categories: " + ex.Message);
        }
        // Allows up to 1,800,000 ms (30 minutes); the program and its arguments come from
        // StringTable.
        int code = ProcessRunner.Run(StringTable.LookupString230(), StringTable.LookupString231(), log, 1800000);
        return FromExitCode(code, "Disk Cleanup finished.", "Disk Cleanup did not finish");
    }

    public static RepairResult EmptyRecycleBin(Action<string> log)
    {
        // Allows up to 120,000 ms (2 minutes).
        int code = ProcessRunner.RunPowerShell(StringTable.LookupString229(), log, 120000);
        return FromExitCode(code, "Recycle Bin emptied.", "Could not empty the Recycle Bin");
    }

    public static RepairResult ScheduleChkdsk(Action<string> log)
    {
        // chkdsk cannot check the drive Windows is running from and asks whether to schedule the
        // check. Piping Y answers that prompt so the command never waits for input. /f fixes
        // errors and /r also looks for bad sectors; the 60,000 ms limit covers only the
        // scheduling.
        int code = ProcessRunner.Run("cmd.exe", "/c echo Y| chkdsk " + SystemDrive() + " /f /r", log, 60000);
        return FromExitCode(code, "Disk check scheduled for the next restart.", "Could not schedule the disk check");
    }

    public static RepairResult FlushDns(Action<string> log) =>
        Reuse(NetworkService.FlushDns, log, "DNS cache flushed.");

    public static RepairResult ResetWinsock(Action<string> log) =>
        Reuse(NetworkService.ResetWinsock, log, "Winsock and TCP/IP reset. Restart to finish.");

    public static RepairResult SetDnsGoogleCloudflare(Action<string> log) =>
        Reuse(NetworkService.SetPublicDns, log, "Public DNS servers set.");

    public static RepairResult ReleaseDhcp(Action<string> log) =>
        Reuse(NetworkService.RenewDhcp, log, "IP address renewed.");

    public static RepairResult EnableFirewall(Action<string> log)
    {
        // No timeout is passed, so ProcessRunner's own default applies.
        int code = ProcessRunner.Run("netsh.exe", "advfirewall set allprofiles state on", log);
        return FromExitCode(code, "Windows Firewall is on for all profiles.", "Could not turn the firewall on");
    }

    public static RepairResult EnableDefender(Action<string> log)
    {
        // Turns real-time monitoring on and updates signatures in one PowerShell run, so a single
        // exit code decides the result for both steps, within 600,000 ms (10 minutes).
        int code = ProcessRunner.RunPowerShell("Set-MpPreference -DisableRealtimeMonitoring $false; Update-MpSignature", log, 600000);
        return FromExitCode(code, "Defender real-time protection is on and its signatures are current.", "Could not enable Defender");
    }

    public static RepairResult EnableUac(Action<string> log)
    {
        try
        {
            // Sets EnableLUA to 1 under the machine policy key. A write that throws, for example
            // without write access to HKLM, fails the repair with the exception's message.
            RegistryHelper.Write("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA", 1);
            return Done("User Account Control is on. Restart to finish.");
        }
        catch (Exception ex)
        {
            return new RepairResult { Message = "Could not turn UAC on: " + ex.Message };
        }
    }

    public static RepairResult TriggerWindowsUpdate(Action<string> log) =>
        Reuse(UpdateRepairService.ForceDetection, log, "Windows Update is looking for updates.");

    public static RepairResult RunSfc(Action<string> log)
    {
        // Allows up to 900,000 ms (15 minutes); the program and its arguments come from
        // StringTable.
        int code = ProcessRunner.Run(StringTable.LookupString234(), StringTable.LookupString235(), log, 900000);
        return FromExitCode(code, "System File Checker finished.", "System File Checker reported a problem");
    }

    public static RepairResult RunDism(Action<string> log)
    {
        // /RestoreHealth can run long, so the limit is 3,600,000 ms (one hour).
        int code = ProcessRunner.Run("DISM.exe", "/Online /Cleanup-Image /RestoreHealth", log, 3600000);
        return FromExitCode(code, "The component store is healthy.", "DISM could not repair the component store");
    }

    public static RepairResult CreateRestorePoint(Action<string> log) =>
        RegistryBackup.CreateRestorePoint("NorraTia repair tools", log);

    public static RepairResult ResetSearchIndex(Action<string> log)
    {
        // Stops the service first so its index files can be deleted. The stop's exit code is not
        // checked; only the restart's code decides the result.
        ProcessRunner.Run("net.exe", "stop WSearch /y", log);
        string index = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                    "Microsoft", "Search", "Data", "Applications", "Windows");
        // Deletes the index data under the common application data folder.
        JunkCleanerService.CleanFolder(index, log);
        int code = ProcessRunner.Run("net.exe", "start WSearch", log);
        return FromExitCode(code, "The search index is being rebuilt.", "Windows Search did not start again");
    }

    /// <summary>Puts the default hosts file back, keeping the old one beside it.</summary>
    public static RepairResult CleanHostsFile(Action<string> log)
    {
        string hosts = Path.Combine(WindowsDir(), "System32", "drivers", "etc", "hosts");
        try
        {
            // Skips when the file exists and every line is blank or starts with # after leading
            // spaces. A missing file goes straight to writing the default, with no backup.
            if (File.Exists(hosts) && !File.ReadLines(hosts).Any(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("#")))
                return Skipped("The hosts file has no entries.");

            if (File.Exists(hosts))
            {
                // The timestamped name keeps earlier backups; overwrite true only replaces a
                // backup made in the same second.
                string backup = hosts + ".norratia-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".bak";
                File.Copy(hosts, backup, true);
                log("Saved the old hosts file as " + backup);
            }
            // Every line written is a comment, so the check above skips on the next run.
            File.WriteAllText(hosts,
                "# Hosts file restored to the Windows default by NorraTia.\r\n" +
                "# localhost name resolution is handled within DNS itself.\r\n" +
                "#\t127.0.0.1       localhost\r\n" +
                "#\t::1             localhost\r\n");
            log("Wrote the default hosts file.");
            return Done("The hosts file is back to the default.");
        }
        catch (Exception ex)
        {
            return new RepairResult { Message = "Could not rewrite the hosts file: " + ex.Message };
        }
    }

    /// <summary>Stands for the startup manager in the list; the screen opens the window instead of running it.</summary>
    public static RepairResult ManageStartupPrograms(Action<string> log) =>
        Skipped("Open the startup manager to review startup programs.");

    /// <summary>Clears the cache of every Chrome and Edge profile.</summary>
    public static RepairResult ClearBrowserCaches(Action<string> log)
    {
        // First throws if GetDataKinds has no kind whose Id is "Cache", and that exception is not
        // caught here.
        var cache = BrowserCleanerService.GetDataKinds().First(k => k.Id == "Cache");
        long freed = 0;
        // Cleans only profiles whose Browser is exactly "Chrome" or "Edge", sums the bytes freed,
        // and truncates the total to whole MB as in ClearTempFiles.
        foreach (var profile in BrowserCleanerService.FindProfiles().Where(p => p.Browser == "Chrome" || p.Browser == "Edge"))
        {
            log(profile.Browser + " — " + profile.ProfileName);
            freed += BrowserCleanerService.Clean(profile, cache, log);
        }
        return Done("Freed " + freed / 1024 / 1024 + " MB of browser cache.");
    }
}
