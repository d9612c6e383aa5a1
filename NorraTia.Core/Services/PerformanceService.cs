/*
 * Reads, applies and reverts PerfTweak entries, dispatching on the Type string "Registry",
 * "Service" or "Power". Registry tweaks write OptimizedValue or DefaultValue through
 * RegistryHelper, service tweaks change the start mode with sc.exe, and power tweaks run their
 * stored command through cmd.exe. GetState has no Power case, so those report Unknown.
 */
using System.ServiceProcess;

namespace NorraTia.Services;

public static class PerformanceService
{
    public static SettingState GetState(PerfTweak tweak)
    {
        try
        {
            switch (tweak.Type)
            {
                case "Registry":
                    var val = RegistryHelper.Read(tweak.RegistryRoot, tweak.RegistryPath, tweak.ValueName);
                    if (val == null) return SettingState.NotApplied; // treat missing as default
                    return RegistryHelper.ValuesMatch(val, tweak.OptimizedValue) ? SettingState.Optimized : SettingState.NotApplied;

                case "Service":
                    // A service counts as optimized only when its start type is Disabled.
                    if (IsServiceDisabled(tweak.ServiceName)) return SettingState.Optimized;
                    return SettingState.NotApplied;

                default:
                    return SettingState.Unknown;
            }
        }
        catch { return SettingState.Unknown; }
    }

    /// <summary>
    /// ServiceController throws for a service name that does not exist, and the catch turns that
    /// into false, as does an empty name.
    /// </summary>
    public static bool IsServiceDisabled(string serviceName)
    {
        if (string.IsNullOrEmpty(serviceName)) return false;
        try { using var sc = new ServiceController(serviceName); return sc.StartType == ServiceStartMode.Disabled; } catch { return false; }
    }

    public static void Optimize(PerfTweak tweak, Action<string> log)
    {
        // A Type matching no case changes nothing and logs nothing.
        switch (tweak.Type)
        {
            case "Registry":
                RegistryHelper.Write(tweak.RegistryRoot, tweak.RegistryPath, tweak.ValueName, tweak.OptimizedValue);
                break;
            case "Service":
                // sc.exe needs the space after "start=".
                ProcessRunner.Run("sc.exe", $"config \"{tweak.ServiceName}\" start= disabled", log);
                break;
            case "Power":
                if (!string.IsNullOrEmpty(tweak.OptimizeCommand)) ProcessRunner.Run("cmd.exe", "/c " + tweak.OptimizeCommand, log);
                break;
        }
    }

    public static void Revert(PerfTweak tweak, Action<string> log)
    {
        switch (tweak.Type)
        {
            case "Registry":
                RegistryHelper.Write(tweak.RegistryRoot, tweak.RegistryPath, tweak.ValueName, tweak.DefaultValue);
                break;
            case "Service":
                // Maps DefaultValue text to sc.exe start names case-insensitively: "Manual"
                // becomes demand, "disabled" stays disabled, and anything else, including null,
                // becomes auto.
                var start = Convert.ToString(tweak.DefaultValue)?.ToLowerInvariant() switch { "manual" => "demand", "disabled" => "disabled", _ => "auto" };
                ProcessRunner.Run("sc.exe", $"config \"{tweak.ServiceName}\" start= {start}", log);
                break;
            case "Power":
                if (!string.IsNullOrEmpty(tweak.RevertCommand)) ProcessRunner.Run("cmd.exe", "/c " + tweak.RevertCommand, log);
                else log("  Power revert for " + tweak.Name + ": apply a different power plan from Windows settings.");
                break;
        }
    }
}
