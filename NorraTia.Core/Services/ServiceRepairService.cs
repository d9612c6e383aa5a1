/*
 * Lists every installed service with its current start type next to a recommended one from the
 * reset groups, and changes start types, service state and system-wide security settings. Start
 * types are written through sc.exe, using the four table words mapped by ScStartTypes, while start
 * and stop go through ServiceController inside Control, which turns any exception into a log line.
 * The repair methods run Windows tools through ProcessRunner and report their exit codes. Progress
 * and failures all go to the caller's log callback rather than being thrown.
 */
using System.ServiceProcess;

namespace NorraTia.Services;

/// <summary>Service start types against NorraTia's known-good table, service control, and the deeper permission and component repairs.</summary>
public static class ServiceRepairService
{
    private const string Automatic = "Automatic";
    private const string AutomaticDelayed = "Automatic (Delayed Start)";
    private const string Manual = "Manual";
    private const string Disabled = "Disabled";

    /// <summary>
    /// Start and stop wait this long for the new state; a timeout throws, and Control logs it.
    /// </summary>
    private static readonly TimeSpan ControlWait = TimeSpan.FromSeconds(30);

    private static readonly string[] CoreDlls =
    {
        "ole32.dll", "oleaut32.dll", "actxprxy.dll", "atl.dll", "msxml3.dll", "msxml6.dll", "vbscript.dll", "jscript.dll", "scrrun.dll"
    };

    /// <summary>The groups of services the screen can reset, each with its known-good start types.</summary>
    public static Dictionary<string, ServiceDefault[]> ResetGroups { get; } = ServiceDefaults.GetResetGroups();

    public static List<ServiceRow> GetAll()
    {
        var recommended = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in ResetGroups.Values.SelectMany(g => g))
            recommended.TryAdd(d.Name, d.DefaultStartupType);

        var rows = new List<ServiceRow>();
        foreach (var sc in ServiceController.GetServices())
        {
            using (sc)
            {
                try
                {
                    rows.Add(new ServiceRow
                    {
                        Name = sc.ServiceName,
                        DisplayName = sc.DisplayName,
                        Status = sc.Status.ToString(),
                        StartType = StartTypeName(sc.StartType, IsDelayedAutoStart(sc.ServiceName)),
                        RecommendedStartType = recommended.TryGetValue(sc.ServiceName, out var r) ? r : ""
                    });
                }
                catch
                {
                    // The service went away while the list was read.
                }
            }
        }
        return rows.OrderBy(r => r.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public static void ResetGroup(string group, Action<string> log)
    {
        if (!ResetGroups.TryGetValue(group, out var services))
        {
            log("Unknown service group: " + group);
            return;
        }
        foreach (var s in services)
            SetStartType(s.Name, s.DefaultStartupType, log);
        log("Restart Windows for the start types to take full effect.");
    }

    public static void SetStartType(string name, string startType, Action<string> log)
    {
        string? code = ScStartType(startType);
        if (code == null)
        {
            log("Unknown start type for " + name + ": " + startType);
            return;
        }
        // E.g. "Automatic (Delayed Start)" maps to delayed-auto, giving: config "Name" start=
        // delayed-auto, with the space after "start=" that sc.exe requires.
        int rc = ProcessRunner.Run("sc.exe", $"config \"{name}\" start= {code}", log);
        log(rc == 0 ? $"  {name} → {startType}" : $"  {name}: sc.exe returned {rc}");
    }

    public static void StartService(string name, Action<string> log) =>
        Control(name, log, sc =>
        {
            if (sc.Status == ServiceControllerStatus.Running) { log(name + " is already running."); return; }
            sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, ControlWait);
            log(name + " started.");
        });

    public static void StopService(string name, Action<string> log) =>
        Control(name, log, sc =>
        {
            if (sc.Status == ServiceControllerStatus.Stopped) { log(name + " is already stopped."); return; }
            sc.Stop();
            sc.WaitForStatus(ServiceControllerStatus.Stopped, ControlWait);
            log(name + " stopped.");
        });

    public static void RestartService(string name, Action<string> log)
    {
        // A failed stop is logged by Control and the start is still attempted.
        StopService(name, log);
        StartService(name, log);
    }

    public static void ResetSecurityPolicy(Action<string> log)
    {
        string windir = Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows";
        // The policy database goes to the temp folder.
        string db = Path.Combine(Path.GetTempPath(), "defltbase.sdb");
        int rc = ProcessRunner.Run("secedit.exe",
            $"/configure /cfg \"{Path.Combine(windir, "inf", "defltbase.inf")}\" /db \"{db}\" /verbose", log, 900000);
        log(rc == 0 ? "The default security policy is applied. Restart Windows to finish." : "secedit returned " + rc + "; some settings may not have been applied.");
    }

    public static void ResetSystemFolderPermissions(Action<string> log)
    {
        string windir = Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows";
        log("Resetting permissions under " + windir + ". This takes several minutes…");
        // /T recurses, /C continues past files it cannot change, /Q suppresses success messages
        // and /RESET restores inherited permissions.
        int rc = ProcessRunner.Run("icacls.exe", $"\"{Path.Combine(windir, "*")}\" /T /C /Q /RESET", log, 3600000);
        log(rc == 0 ? "Permissions reset." : "icacls returned " + rc + "; files it could not change are listed above.");
    }

    public static void ReregisterCoreDlls(Action<string> log) => ShellRepairService.RegisterDlls(CoreDlls, log);

    public static void RepairWmiRepository(Action<string> log)
    {
        // The verify step's exit code is not checked; only the salvage result is reported.
        ProcessRunner.Run("winmgmt.exe", "/verifyrepository", log);
        int rc = ProcessRunner.Run("winmgmt.exe", "/salvagerepository", log, 600000);
        log(rc == 0 ? "The WMI repository is consistent." : "winmgmt returned " + rc + ".");
    }

    /// <summary>The start type in the table's words; delayed start is only visible in the service's DelayedAutostart value.</summary>
    private static string StartTypeName(ServiceStartMode mode, bool delayedAutoStart) => mode switch
    {
        ServiceStartMode.Automatic => delayedAutoStart ? AutomaticDelayed : Automatic,
        ServiceStartMode.Manual => Manual,
        ServiceStartMode.Disabled => Disabled,
        _ => mode.ToString()
    };

    /// <summary>The sc.exe "start=" word for a start type of the table, or null when it is none of the four.</summary>
    private static string? ScStartType(string startType) =>
        ScStartTypes.TryGetValue((startType ?? "").Trim(), out var code) ? code : null;

    private static readonly Dictionary<string, string> ScStartTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [Automatic] = "auto",
        [AutomaticDelayed] = "delayed-auto",
        [Manual] = "demand",
        [Disabled] = "disabled"
    };

    private static bool IsDelayedAutoStart(string name)
    {
        try
        {
            var v = RegistryHelper.Read("HKLM", @"SYSTEM\CurrentControlSet\Services\" + name, "DelayedAutostart");
            // A missing value, or any read or conversion error, counts as not delayed.
            return v != null && Convert.ToInt32(v) == 1;
        }
        catch
        {
            return false;
        }
    }

    private static void Control(string name, Action<string> log, Action<ServiceController> action)
    {
        try
        {
            using var sc = new ServiceController(name);
            action(sc);
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred because ServiceController often wraps the
            // system error in an outer exception.
            log(name + ": " + (ex.InnerException?.Message ?? ex.Message));
        }
    }
}
