/*
 * Reads and changes how this PC shares on the network. Discovery and file sharing are read as
 * whether any inbound firewall rule in their display group is enabled, and they are switched
 * through netsh on that same group. Password protection is two registry values that are read and
 * written as a pair. SMBv1, shares and sessions come from PowerShell and WMI. The static methods
 * share no state, and the Set methods report through the log callback instead of returning a
 * result.
 */
using System.Management;

namespace NorraTia.Services;

/// <summary>Windows network sharing as this PC offers it: discovery, file sharing, password protection, SMBv1, shares and sessions.</summary>
public static class SharingService
{
    private const string DiscoveryGroup = "Network Discovery";
    private const string FileSharingGroup = "File and Printer Sharing";
    private const string Lsa = @"SYSTEM\CurrentControlSet\Control\Lsa";
    private const string ServerParameters = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters";

    public static bool IsDiscoveryOn() => AnyInboundRuleEnabled(DiscoveryGroup);

    public static bool IsFileSharingOn() => AnyInboundRuleEnabled(FileSharingGroup);

    /// <summary>On while anonymous users are kept out: Everyone does not include Anonymous, and null sessions are restricted.</summary>
    public static bool IsPasswordProtectedSharingOn()
    {
        // Both values must point the protected way, so everyone = 1 or restrict = 0 gives false. A
        // missing value counts as protected, and a read that throws also reports on.
        try
        {
            var everyone = RegistryHelper.Read("HKLM", Lsa, "everyoneincludesanonymous");
            var restrict = RegistryHelper.Read("HKLM", ServerParameters, "restrictnullsessaccess");
            return (everyone == null || Convert.ToInt32(everyone) == 0)
                && (restrict == null || Convert.ToInt32(restrict) != 0);
        }
        catch
        {
            return true;
        }
    }

    public static bool IsSmb1Enabled()
    {
        var output = ProcessRunner.CapturePowerShell("(Get-SmbServerConfiguration).EnableSMB1Protocol", 30000);
        // Only the literal True counts, in any case and after trimming; empty output or an error
        // text reads as off.
        return output.Trim().Equals("True", StringComparison.OrdinalIgnoreCase);
    }

    public static List<ShareInfo> GetShares()
    {
        var list = new List<ShareInfo>();
        try
        {
            // If the WMI query fails, the catch below returns whatever was collected so far
            // instead of throwing. Each row is disposed as soon as it has been read.
            using var searcher = new ManagementObjectSearcher("SELECT Name, Path, Description, Type FROM Win32_Share");
            foreach (ManagementObject mo in searcher.Get())
            {
                using (mo)
                {
                    string name = mo["Name"] as string ?? "";
                    // The low byte of Type is the share kind and the high bit marks a special
                    // share. So 0x80000000 reads as an administrative Folder and 1 as a Printer,
                    // and a name ending in $ also counts as administrative.
                    uint type = Convert.ToUInt32(mo["Type"] ?? 0u);
                    list.Add(new ShareInfo
                    {
                        Name = name,
                        Kind = (type & 0xFF) switch { 0 => "Folder", 1 => "Printer", 2 => "Device", 3 => "IPC", _ => "Other" },
                        Path = mo["Path"] as string ?? "",
                        Description = mo["Description"] as string ?? "",
                        IsAdministrative = (type & 0x80000000) != 0 || name.EndsWith("$")
                    });
                }
            }
        }
        catch { }
        // False sorts before true, so the user's own shares come first, and each group is ordered
        // by name ignoring case.
        return list.OrderBy(s => s.IsAdministrative).ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>One line per computer connected to this PC's shares right now.</summary>
    public static List<string> GetConnectedSessions()
    {
        var list = new List<string>();
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ComputerName, UserName, ActiveTime, ResourcesOpened FROM Win32_ServerSession");
            foreach (ManagementObject mo in searcher.Get())
            {
                using (mo)
                {
                    // ActiveTime is divided by 60 and rounded down, so 125 is shown as 2 min.
                    long minutes = Convert.ToInt64(mo["ActiveTime"] ?? 0L) / 60;
                    list.Add($"{mo["UserName"]} from {mo["ComputerName"]} · {mo["ResourcesOpened"]} open · connected {minutes} min");
                }
            }
        }
        catch { }
        return list;
    }

    public static void SetDiscovery(bool on, Action<string> log)
    {
        // Turning discovery on is handed to NetworkService.FixNetworkDiscovery; only turning it
        // off touches the firewall group here.
        if (on)
        {
            NetworkService.FixNetworkDiscovery(log);
            return;
        }
        ProcessRunner.Run("netsh.exe", $"advfirewall firewall set rule group=\"{DiscoveryGroup}\" new enable=No", log);
    }

    public static void SetFileSharing(bool on, Action<string> log)
    {
        ProcessRunner.Run("netsh.exe", $"advfirewall firewall set rule group=\"{FileSharingGroup}\" new enable={(on ? "Yes" : "No")}", log);
    }

    public static void SetPasswordProtectedSharing(bool on, Action<string> log)
    {
        try
        {
            // The two values move together and inversely: on writes 0 and 1, off writes 1 and 0,
            // which matches what IsPasswordProtectedSharingOn reads as on or off.
            RegistryHelper.Write("HKLM", Lsa, "everyoneincludesanonymous", on ? 0 : 1);
            RegistryHelper.Write("HKLM", ServerParameters, "restrictnullsessaccess", on ? 1 : 0);
            log(on ? "Password-protected sharing is on: only accounts on this PC can open its shares."
                   : "Password-protected sharing is off: anyone on the network can open shares that allow Everyone.");
            log("Restart Windows for the change to reach connections that are already open.");
        }
        catch (Exception ex)
        {
            log("Could not change password-protected sharing: " + ex.Message);
        }
    }

    public static void DisableSmb1(Action<string> log)
    {
        ProcessRunner.RunPowerShell("Set-SmbServerConfiguration -EnableSMB1Protocol $false -Force", log);
        // Removing the optional feature gets a limit of 600000 ms, ten minutes, while the
        // configuration change before it uses the default.
        ProcessRunner.RunPowerShell("Disable-WindowsOptionalFeature -Online -FeatureName SMB1Protocol -NoRestart", log, 600000);
        log("SMBv1 is off. Restart Windows to finish removing it.");
    }

    public static void RemoveShare(string name, Action<string> log)
    {
        // The name is quoted so share names with spaces reach net.exe whole. An exit code of 0 is
        // taken as success; any other code is only logged.
        int rc = ProcessRunner.Run("net.exe", $"share \"{name}\" /delete /y", log);
        log(rc == 0 ? "No longer sharing " + name + "." : "net share returned " + rc + ".");
    }

    private static bool AnyInboundRuleEnabled(string group)
    {
        // The @() makes Count work when zero or one rule matches, and the doubled braces are
        // literal braces in the interpolated string. Output that is not a number reads as off.
        var output = ProcessRunner.CapturePowerShell(
            $"@(Get-NetFirewallRule -DisplayGroup '{group}' -Direction Inbound -ErrorAction SilentlyContinue | Where-Object {{ $_.Enabled -eq 'True' }}).Count",
            30000);
        return int.TryParse(output.Trim(), out var n) && n > 0;
    }
}
