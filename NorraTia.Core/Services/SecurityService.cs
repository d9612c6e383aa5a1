/*
 * Runs a fixed security audit and two inventories. RunChecks passes six check methods through Run,
 * which turns any exception into an "Unknown" Warning row and stamps the label, so one unreadable
 * source does not stop the others. The checks read HKLM values through RegistryHelper and WMI
 * classes, two sharing SecurityCenterProducts. GetListeningPorts and GetThirdPartyTasks parse
 * netstat and schtasks text by column position, with a per-call cache of process names and a set
 * of seen task names; nothing is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text;

namespace NorraTia.Services
{
    public sealed class ScheduledTaskRow
    {
        public string Name { get; set; }
        public string Status { get; set; }
        public string NextRun { get; set; }
        public string Author { get; set; }
    }

    /// <summary>
    /// The security audit: what protects the PC (activation, firewall, antivirus, UAC,
    /// Secure Boot, BitLocker), which ports listen, and which scheduled tasks are not Windows' own.
    /// </summary>
    public static class SecurityService
    {
        private const string PoliciesSystem = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        /// <summary>
        /// Ends in a backslash so a profile subkey name can be appended directly.
        /// </summary>
        private const string FirewallPolicy = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\";

        // Ports that let other machines in; worth a look when they listen beyond this PC.
        private static readonly Dictionary<int, string> RiskyPorts = new Dictionary<int, string>
        {
            [21] = "FTP: files and passwords travel unencrypted",
            [23] = "Telnet: remote shell without encryption",
            [139] = "NetBIOS file sharing: keep it off public networks",
            [445] = "File sharing (SMB): keep it off public networks",
            [3389] = "Remote Desktop is reachable from the network",
            [5900] = "VNC remote control is reachable from the network",
            [5985] = "PowerShell remoting (WinRM) is reachable from the network",
            [5986] = "PowerShell remoting (WinRM) is reachable from the network",
        };

        public static List<SecurityCheck> RunChecks()
        {
            // This is the display order; the check methods leave Name unset because Run assigns
            // it.
            return new List<SecurityCheck>
            {
                Run("Activation", CheckActivation),
                Run("Firewall", CheckFirewall),
                Run("Antivirus", CheckAntivirus),
                Run("UAC", CheckUac),
                Run("Secure Boot", CheckSecureBoot),
                Run("BitLocker", CheckBitLocker),
            };
        }

        // A check that cannot read its source says so instead of failing the whole audit.
        private static SecurityCheck Run(string name, Func<SecurityCheck> check)
        {
            SecurityCheck c;
            try { c = check(); }
            catch (Exception ex)
            {
                c = new SecurityCheck { Value = "Unknown", Level = SecurityLevel.Warning, Detail = "Could not be read: " + ex.Message };
            }
            // Set after the try so both a returned row and the fallback row carry the caller's
            // label.
            c.Name = name;
            return c;
        }

        private static SecurityCheck CheckActivation()
        {
            // The Windows application id; products with a key installed are the ones that count.
            using (var s = new ManagementObjectSearcher(
                "SELECT Name,LicenseStatus FROM SoftwareLicensingProduct WHERE PartialProductKey IS NOT NULL " +
                "AND ApplicationID = '55c92734-d682-4d71-983e-d6ec3f16059f'"))
            {
                // Only the first matching product is judged; every branch returns from inside the
                // loop.
                foreach (ManagementObject o in s.Get())
                {
                    using (o)
                    {
                        // A missing LicenseStatus converts to 0 and, like 4 or 5, ends in "Not
                        // activated".
                        var status = Convert.ToInt32(o["LicenseStatus"]);
                        var name = Convert.ToString(o["Name"]) ?? "Windows";
                        if (status == 1)
                            return new SecurityCheck { Value = "Activated", Level = SecurityLevel.Good, Detail = name };
                        if (status == 2 || status == 3 || status == 6) // out-of-box, out-of-tolerance or extended grace
                            return new SecurityCheck { Value = "Grace period", Level = SecurityLevel.Warning, Detail = name + " is not activated yet." };
                        return new SecurityCheck { Value = "Not activated", Level = SecurityLevel.Bad, Detail = name + " needs activation." };
                    }
                }
            }
            // Reached when the query returns no product with a partial key.
            return new SecurityCheck { Value = "Not activated", Level = SecurityLevel.Bad, Detail = "No Windows product key is installed." };
        }

        private static SecurityCheck CheckFirewall()
        {
            // Pairs of display label and FirewallPolicy subkey; the Private network type is stored
            // as StandardProfile.
            var profiles = new[] { ("Domain", "DomainProfile"), ("Private", "StandardProfile"), ("Public", "PublicProfile") };
            // A profile counts as off unless EnableFirewall reads 1, so a missing value counts
            // too. With Domain 1, Private 1 and Public 0, off holds only "Public".
            var off = profiles.Where(p => !RegistryHelper.ValuesMatch(
                RegistryHelper.Read("HKLM", FirewallPolicy + p.Item2, "EnableFirewall"), 1)).Select(p => p.Item1).ToList();
            if (off.Count == 0)
                return new SecurityCheck { Value = "On", Level = SecurityLevel.Good, Detail = "Windows Firewall is on for every network type." };

            // Any enabled third-party firewall makes the result Good, even when every Windows
            // profile is off.
            var other = SecurityCenterProducts("FirewallProduct").Where(p => p.Enabled).Select(p => p.Name).FirstOrDefault();
            if (other != null)
                return new SecurityCheck { Value = "On", Level = SecurityLevel.Good, Detail = other + " protects this PC." };
            // Some profiles off gives a Warning naming them; all three off with no other product
            // is Bad.
            if (off.Count < profiles.Length)
                return new SecurityCheck { Value = "Partly off", Level = SecurityLevel.Warning, Detail = "Off for " + string.Join(", ", off) + " networks." };
            return new SecurityCheck { Value = "Off", Level = SecurityLevel.Bad, Detail = "No firewall is guarding this PC." };
        }

        private static SecurityCheck CheckAntivirus()
        {
            // Decided in steps: nothing registered, nothing enabled, nothing current among the
            // enabled, else the first enabled product with current definitions.
            var products = SecurityCenterProducts("AntiVirusProduct");
            if (products.Count == 0)
                return new SecurityCheck { Value = "None", Level = SecurityLevel.Bad, Detail = "No antivirus is registered with Windows Security." };

            var active = products.Where(p => p.Enabled).ToList();
            if (active.Count == 0)
                return new SecurityCheck { Value = "Off", Level = SecurityLevel.Bad, Detail = string.Join(", ", products.Select(p => p.Name)) + " is turned off." };
            var current = active.Where(p => p.UpToDate).Select(p => p.Name).FirstOrDefault();
            if (current == null)
                return new SecurityCheck { Value = "Out of date", Level = SecurityLevel.Warning, Detail = active[0].Name + " needs a definitions update." };
            return new SecurityCheck { Value = "On", Level = SecurityLevel.Good, Detail = current };
        }

        // Products registered with Windows Security Center; productState's second byte says on/off,
        // the third whether the definitions are current.
        private static List<(string Name, bool Enabled, bool UpToDate)> SecurityCenterProducts(string wmiClass)
        {
            var list = new List<(string, bool, bool)>();
            // Query failures are not caught here; they reach Run through the calling check.
            using (var s = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName,productState FROM " + wmiClass))
            {
                foreach (ManagementObject o in s.Get())
                {
                    using (o)
                    {
                        var state = Convert.ToInt32(o["productState"]);
                        // Bit 0x1000 set means enabled and bit 0x10 clear means up to date:
                        // 0x41000 gives on and current, 0x40010 off and out of date. A missing
                        // productState converts to 0, read as off but current.
                        list.Add((Convert.ToString(o["displayName"]) ?? "", (state & 0x1000) != 0, (state & 0x10) == 0));
                    }
                }
            }
            return list;
        }

        private static SecurityCheck CheckUac()
        {
            // Only an explicit EnableLUA of 0 means Off; a missing value falls through to the
            // prompt check.
            var lua = RegistryHelper.Read("HKLM", PoliciesSystem, "EnableLUA");
            if (lua != null && RegistryHelper.ValuesMatch(lua, 0))
                return new SecurityCheck { Value = "Off", Level = SecurityLevel.Bad, Detail = "Programs get administrator rights without asking." };
            // ConsentPromptBehaviorAdmin 0 is Never notify; a missing value or any other number
            // reads as On.
            if (RegistryHelper.ValuesMatch(RegistryHelper.Read("HKLM", PoliciesSystem, "ConsentPromptBehaviorAdmin"), 0))
                return new SecurityCheck { Value = "Never notify", Level = SecurityLevel.Warning, Detail = "Administrators are elevated without a prompt." };
            return new SecurityCheck { Value = "On", Level = SecurityLevel.Good, Detail = "Changes to the system ask for permission first." };
        }

        private static SecurityCheck CheckSecureBoot()
        {
            var state = RegistryHelper.Read("HKLM", @"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled");
            // No UEFISecureBootEnabled value reads as legacy BIOS; 1 is On and any other value,
            // such as 0, is Off.
            if (state == null)
                return new SecurityCheck { Value = "Not supported", Level = SecurityLevel.Warning, Detail = "This PC starts in legacy BIOS mode." };
            if (RegistryHelper.ValuesMatch(state, 1))
                return new SecurityCheck { Value = "On", Level = SecurityLevel.Good, Detail = "Only signed boot loaders can start." };
            return new SecurityCheck { Value = "Off", Level = SecurityLevel.Warning, Detail = "Can be turned on in the UEFI firmware settings." };
        }

        private static SecurityCheck CheckBitLocker()
        {
            // A trailing backslash is trimmed so a value like "C:\" matches the "C:" DriveLetter
            // form; "C:" is assumed when the variable is missing.
            var drive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');
            try
            {
                using (var s = new ManagementObjectSearcher(@"root\CIMV2\Security\MicrosoftVolumeEncryption",
                    "SELECT ProtectionStatus FROM Win32_EncryptableVolume WHERE DriveLetter = '" + drive + "'"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        using (o)
                        {
                            // ProtectionStatus 1 is On; any other number, including 0 from a null
                            // property, is Off. Only the first matching volume is read.
                            if (Convert.ToInt32(o["ProtectionStatus"]) == 1)
                                return new SecurityCheck { Value = "On", Level = SecurityLevel.Good, Detail = drive + " is encrypted." };
                            return new SecurityCheck { Value = "Off", Level = SecurityLevel.Warning, Detail = drive + " is not encrypted; a lost PC gives its files away." };
                        }
                    }
                }
            }
            catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.AccessDenied)
            {
                // This filtered clause comes before the plain ManagementException one so access
                // denied gets its own message.
                return new SecurityCheck { Value = "Unknown", Level = SecurityLevel.Warning, Detail = "Run NorraTia as administrator to read the BitLocker status." };
            }
            catch (ManagementException)
            {
                // The namespace is missing on editions without BitLocker.
            }
            // Also reached when no volume matches the drive letter; exceptions of other types go
            // on to Run.
            return new SecurityCheck { Value = "Not available", Level = SecurityLevel.Warning, Detail = "This edition of Windows has no BitLocker." };
        }

        /// <summary>
        /// TCP ports in the listening state plus UDP endpoints, from <c>netstat -ano</c>. A TCP row is
        /// listening when its foreign port is 0, which holds in every display language.
        /// </summary>
        public static List<OpenPort> GetListeningPorts()
        {
            var ports = new List<OpenPort>();
            var names = new Dictionary<int, string>();
            var output = ProcessRunner.RunAndCapture("netstat.exe", "-ano", 30000);
            foreach (var line in output.Split('\n'))
            {
                // A null separator splits on any whitespace, which also drops the \r of CRLF line
                // ends, so the last column parses as a PID.
                var cols = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                // Headers and blank lines fail here or at the protocol test below.
                if (cols.Length < 4) continue;
                var proto = cols[0].ToUpperInvariant();
                bool tcp = proto.StartsWith("TCP") && cols.Length >= 5 && cols[2].EndsWith(":0");
                bool udp = proto.StartsWith("UDP");
                if (!tcp && !udp) continue;
                if (!int.TryParse(cols[cols.Length - 1], out var pid)) continue;

                var port = new OpenPort
                {
                    Protocol = proto,
                    LocalAddress = cols[1],
                    ForeignAddress = cols[2],
                    State = tcp ? cols[3] : "",
                    Pid = pid,
                    ProcessName = ProcessName(pid, names),
                };
                var colon = port.LocalAddress.LastIndexOf(':');
                var host = colon > 0 ? port.LocalAddress.Substring(0, colon) : "";
                bool loopback = host.StartsWith("127.") || host == "[::1]";
                if (!loopback && int.TryParse(port.LocalAddress.Substring(colon + 1), out var number)
                    && RiskyPorts.TryGetValue(number, out var note))
                {
                    port.Risky = true;
                    port.RiskNote = note;
                }
                ports.Add(port);
            }
            return ports;
        }

        /// <summary>
        /// The cache lives for one GetListeningPorts call, so each PID is looked up once. PID 0
        /// gets a fixed label, and any failure to read the process, for example when it ended after
        /// netstat ran, gives "(exited)".
        /// </summary>
        private static string ProcessName(int pid, Dictionary<int, string> cache)
        {
            if (cache.TryGetValue(pid, out var name)) return name;
            if (pid == 0) name = "System Idle Process";
            else
            {
                try { using (var p = Process.GetProcessById(pid)) name = p.ProcessName; }
                catch { name = "(exited)"; }
            }
            cache[pid] = name;
            return name;
        }

        /// <summary>
        /// Scheduled tasks that Windows did not put there, from <c>schtasks /query /v /fo csv /nh</c>
        /// (one row per trigger, columns by position since the headers are translated).
        /// </summary>
        public static List<ScheduledTaskRow> GetThirdPartyTasks()
        {
            var tasks = new List<ScheduledTaskRow>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var output = ProcessRunner.RunAndCapture("schtasks.exe", "/query /v /fo csv /nh", 60000);
            foreach (var line in output.Split('\n'))
            {
                // The trailing \r is trimmed first so it does not end up inside the last field.
                var cols = SplitCsv(line.TrimEnd('\r'));
                // Fields by position: 1 is the task name, 2 next run, 3 status, 7 author.
                if (cols.Count < 9) continue;
                var name = cols[1];
                var author = cols[7];
                // Names must start with a backslash; seen keeps only the first row of a task
                // listed once per trigger, so its next run and status come from that row.
                if (name.Length == 0 || !name.StartsWith("\\") || !seen.Add(name)) continue;
                // Dropped: anything in the \Microsoft\ folder, an author containing "Microsoft",
                // or an author beginning with "$(@%SystemRoot%".
                if (name.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase)
                    || author.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0
                    || author.StartsWith("$(@%SystemRoot%", StringComparison.OrdinalIgnoreCase))
                    continue;
                tasks.Add(new ScheduledTaskRow { Name = name.TrimStart('\\'), NextRun = cols[2], Status = cols[3], Author = author });
            }
            // Sorted by the name with its leading backslash already removed, ignoring case.
            return tasks.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Inside quotes a doubled quote is one literal quote and commas are kept; outside, a comma
        /// ends a field. "a","b,""c""",d gives a, b,"c" and d.
        /// </summary>
        private static List<string> SplitCsv(string line)
        {
            var fields = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                var ch = line[i];
                if (quoted)
                {
                    if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else if (ch == '"') quoted = false;
                    else sb.Append(ch);
                }
                else if (ch == '"') quoted = true;
                else if (ch == ',') { fields.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(ch);
            }
            // The last field is added after the loop, so an empty line yields one empty field and
            // the column count check drops it.
            fields.Add(sb.ToString());
            return fields;
        }
    }
}
