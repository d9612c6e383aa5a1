/*
 * Gathers a quick connectivity snapshot and runs Windows network repairs. Diagnose reads the first
 * usable IPv4 address, gateway and DNS servers from active adapters, then pings an external
 * address and resolves a host name; each stage swallows its own errors so a partial result is
 * still returned. The repair methods shell out through ProcessRunner, call WMI or edit the
 * registry, and report progress only through the supplied log callback; several need a Windows
 * restart to take effect. ResetFirewall calls BackupFirewall before every reset.
 */
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace NorraTia.Services;

public sealed class NetworkDiagnostics
{
    public string? IpAddress { get; set; }
    public string? Gateway { get; set; }
    public string? DnsServers { get; set; }
    public bool InternetReachable { get; set; }
    public bool DnsResolves { get; set; }
    public long PingMs { get; set; }
}

public static class NetworkService
{
    public static NetworkDiagnostics Diagnose()
    {
        var d = new NetworkDiagnostics();
        try
        {
            // Each field is filled by the first adapter that supplies it, so IP, gateway and DNS
            // values may come from different adapters; loopback and tunnel interfaces are
            // excluded.
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel).ToList())
            {
                var props = nic.GetIPProperties();
                var uni = props.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                if (uni != null && d.IpAddress == null) d.IpAddress = uni.Address.ToString();
                var gw = props.GatewayAddresses.FirstOrDefault(g => g.Address != null && g.Address.ToString() != "0.0.0.0");
                if (gw != null && d.Gateway == null) d.Gateway = gw.Address.ToString();
                if (d.DnsServers == null && props.DnsAddresses.Count > 0)
                    d.DnsServers = string.Join(", ", props.DnsAddresses.Select(a => a.ToString()).Take(3));
            }
        }
        catch { }
        try
        {
            using var p = new Ping();
            // With a 3000 ms timeout; when the ping fails or times out, InternetReachable stays
            // false and PingMs stays 0.
            var reply = p.Send("1.1.1.1", 3000);
            d.InternetReachable = reply != null && reply.Status == IPStatus.Success;
            if (d.InternetReachable) d.PingMs = reply.RoundtripTime;
        }
        catch { }
        // Any lookup exception leaves DnsResolves false.
        try { var host = Dns.GetHostEntry("microsoft.com"); d.DnsResolves = host != null && host.AddressList.Length > 0; } catch { }
        return d;
    }

    public static void FlushDns(Action<string> log)
        => ProcessRunner.Run("ipconfig.exe", "/flushdns", log);

    /// <summary>
    /// Resets the Winsock catalog and then the TCP/IP stack; no result from the first command is
    /// checked before the second runs.
    /// </summary>
    public static void ResetWinsock(Action<string> log)
    {
        ProcessRunner.Run("netsh.exe", "winsock reset", log);
        ProcessRunner.Run("netsh.exe", "int ip reset", log);
        log("Restart Windows to finish the Winsock/TCP reset.");
    }

    /// <summary>Sets the Google and Cloudflare public DNS (8.8.8.8 / 1.1.1.1) on all active adapters.</summary>
    public static void SetPublicDns(Action<string> log)
    {
        int count = 0;
        try
        {
            // Only adapters WMI reports as IP-enabled are changed, and each ManagementObject is
            // disposed after use.
            using var mos = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = True");
            using var found = mos.Get();
            foreach (ManagementObject mo in found)
            {
                using (mo)
                {
                    var args = mo.GetMethodParameters("SetDNSServerSearchOrder");
                    args["DNSServerSearchOrder"] = new string[] { "8.8.8.8", "1.1.1.1" };
                    var ret = Convert.ToUInt32(mo.InvokeMethod("SetDNSServerSearchOrder", args, null)["ReturnValue"]);
                    if (ret > 1) { log($"  → DNS not set on {mo["Description"]} (error {ret})"); continue; } // 0 = done, 1 = done after a restart
                    log($"  → DNS set on {mo["Description"]}");
                    count++;
                }
            }
        }
        catch (Exception ex)
        {
            // An exception abandons the remaining adapters, but the summary below still reports
            // how many were changed before it.
            log("Failed: " + ex.Message);
        }
        log(count > 0 ? $"Public DNS (8.8.8.8 / 1.1.1.1) applied to {count} adapter(s)." : "Public DNS was not set on any active network adapter.");
    }

    public static void RenewDhcp(Action<string> log)
    {
        // Release runs before renew, so the machine holds no DHCP lease in between and
        // connectivity drops briefly.
        ProcessRunner.Run("ipconfig.exe", "/release", log);
        ProcessRunner.Run("ipconfig.exe", "/renew", log);
    }

    public static void ResetProxy(Action<string> log)
    {
        try
        {
            // WinINET proxy settings are per-user under HKCU; a missing key skips straight to the
            // WinHTTP step, and DeleteValue with false does not throw when a value is absent.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
            if (key != null)
            {
                key.SetValue("ProxyEnable", 0, Microsoft.Win32.RegistryValueKind.DWord);
                key.DeleteValue("ProxyServer", false);
                key.DeleteValue("AutoConfigURL", false);
                log("WinINET proxy settings cleared (ProxyEnable=0).");
            }
        }
        catch (Exception ex) { log("Failed: " + ex.Message); }
        // WinHTTP keeps its own proxy setting, reset here even when the registry step failed.
        ProcessRunner.Run("netsh.exe", "winhttp reset proxy", log);
    }

    /// <summary>Exports the current firewall configuration to a file. Returns the path.</summary>
    public static string? BackupFirewall(Action<string> log)
    {
        try
        {
            var dir = RegistryBackup.BackupRoot;
            Directory.CreateDirectory(dir);
            // The timestamp down to the second keeps repeated backups from overwriting each other
            // unless two run within the same second.
            var path = Path.Combine(dir, "WindowsFirewall_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".wfw");
            ProcessRunner.Run("netsh.exe", $"advfirewall export \"{path}\"", log);
            // The export command's outcome is not inspected; success is judged by the file
            // existing, otherwise null is returned.
            if (File.Exists(path)) { log("Firewall backup saved: " + path); return path; }
        }
        catch (Exception ex) { log("Backup failed: " + ex.Message); }
        return null;
    }

    /// <summary>Restores Windows Defender Firewall to its built-in default state.</summary>
    public static void ResetFirewall(Action<string> log)
    {
        // The reset runs even when the backup returned null.
        BackupFirewall(log);
        ProcessRunner.Run("netsh.exe", "advfirewall reset", log);
    }

    /// <summary>Returns true if IPv6 is disabled system-wide, determined from the registry.</summary>
    public static bool IsIpv6Disabled()
    {
        try
        {
            var val = RegistryHelper.Read("HKLM", @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters", "DisabledComponents");
            if (val == null) return false; // not configured → IPv6 enabled by default
            // Example: 0xFF gives 0xFF & 0x11 = 0x11, so true; 0x20 gives 0 and 0x10 alone gives
            // 0x10, both false. A value that cannot be converted lands in the catch and returns
            // false.
            return (Convert.ToInt64(val) & 0x11) == 0x11; // tunnel (0x01) and native (0x10) interfaces both off; 0x20 only prefers IPv4
        }
        catch { return false; }
    }

    /// <summary>Enables or disables IPv6 system-wide via Tcpip6 registry (value 255 = disabled on all interfaces, 0 = enabled).</summary>
    public static void SetIpv6Enabled(bool enabled, Action<string> log)
    {
        // Writing 255 makes IsIpv6Disabled return true, since 0xFF contains both 0x01 and 0x10; 0
        // makes it return false.
        RegistryHelper.Write("HKLM", @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters", "DisabledComponents", enabled ? 0 : 255);
        log(enabled ? "IPv6 enabled — restart Windows to apply." : "IPv6 disabled — restart Windows to apply.");
    }

    private static readonly string[] DiscoveryServices = { "FDResPub", "fdPHost", "SSDPSRV", "upnphost" };

    /// <summary>Sets the network discovery services to start automatically, starts them and enables the Network Discovery firewall rules.</summary>
    public static void FixNetworkDiscovery(Action<string> log)
    {
        // Each service is set to automatic start and then started, before the firewall rule group
        // is enabled; sc.exe needs the space after start=.
        foreach (var svc in DiscoveryServices)
        {
            ProcessRunner.Run("sc.exe", "config \"" + svc + "\" start= auto", log);
            ProcessRunner.Run("net.exe", "start " + svc, log);
        }
        ProcessRunner.Run("netsh.exe", "advfirewall firewall set rule group=\"Network Discovery\" new enable=Yes", log);
    }

    /// <summary>Lists non-loopback adapters with their status and IPv4 address.</summary>
    public static List<string> GetAdapterSummary()
    {
        var list = new List<string>();
        try
        {
            // Unlike Diagnose, adapters that are down and tunnel adapters are listed too; an
            // adapter without IPv4 ends with an empty address, as in "Wi-Fi  [Down]  ".
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                var addr = nic.GetIPProperties().UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                list.Add(nic.Name + "  [" + nic.OperationalStatus + "]  " + (addr != null ? addr.Address.ToString() : ""));
            }
        }
        catch { }
        return list;
    }
}
