/*
 * Reads battery details and power settings from WMI, the registry and powercfg.exe text, and
 * changes the active plan, Fast Startup and hibernation through the same tools. GetBattery queries
 * Win32_Battery and falls back to ReadWmiBatteryCapacity only when a capacity is zero or less;
 * StatusText and ChemistryText turn its codes into labels. GetPowerPlans calls GetActivePlanGuid
 * to mark the current plan. Most readers swallow errors and return empty, null or false, while
 * setters and report generators report through a log callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;
using App.Resources;

namespace NorraTia.Services
{
    /// <summary>
    /// One row of powercfg /list: Guid and Name come from the regex groups, and IsActive from
    /// comparing Guid with GetActivePlanGuid.
    /// </summary>
    public sealed class PowerPlan
    {
        public string Guid { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
    }

    public static class PowerService
    {
        /// <summary>
        /// Fills a BatteryInfo from the first Win32_Battery instance only, since the loop breaks
        /// after one. With no instance or a failing query, Present keeps its default and the partly
        /// filled object is still returned.
        /// </summary>
        public static BatteryInfo GetBattery()
        {
            var b = new BatteryInfo();
            try
            {
                using (var s = new ManagementObjectSearcher(
                    "SELECT Name,EstimatedChargeRemaining,BatteryStatus,Chemistry,DesignCapacity,FullChargeCapacity FROM Win32_Battery"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        using (o)
                        {
                            b.Present = true;
                            b.Name = Convert.ToString(o["Name"]);
                            // Each property converts in its own try so one bad value does not lose
                            // the rest. Convert turns a null property into 0, so a missing status
                            // or chemistry code falls to "Unknown" in the lookup, and a missing
                            // capacity becomes 0, which triggers the fallback below.
                            try { b.ChargePercent = Convert.ToInt32(o["EstimatedChargeRemaining"]); } catch { }
                            try { b.Status = StatusText(Convert.ToInt32(o["BatteryStatus"])); } catch { b.Status = "Unknown"; }
                            try { b.Chemistry = ChemistryText(Convert.ToInt32(o["Chemistry"])); } catch { b.Chemistry = "Unknown"; }
                            try { b.DesignCapacity = Convert.ToInt64(o["DesignCapacity"]); } catch { }
                            try { b.FullChargeCapacity = Convert.ToInt64(o["FullChargeCapacity"]); } catch { }
                            break;
                        }
                    }
                }

                if (b.Present && (b.DesignCapacity <= 0 || b.FullChargeCapacity <= 0))
                {
                    // root\wmi BatteryStaticData/BatteryFullChargedCapacity often has the numbers
                    // that Win32_Battery leaves blank.
                    ReadWmiBatteryCapacity(b);
                }
            }
            catch { }
            return b;
        }

        /// <summary>
        /// Overwrites both capacities with the first instance of each root\wmi class, even when
        /// only one was missing. Both queries share one try, so if the first throws the second
        /// never runs.
        /// </summary>
        private static void ReadWmiBatteryCapacity(BatteryInfo b)
        {
            try
            {
                using (var s = new ManagementObjectSearcher(
                    @"root\wmi", "SELECT DesignedCapacity FROM BatteryStaticData"))
                    foreach (ManagementObject o in s.Get())
                        using (o)
                        {
                            try { b.DesignCapacity = Convert.ToInt64(o["DesignedCapacity"]); } catch { }
                            break;
                        }
                using (var s = new ManagementObjectSearcher(
                    @"root\wmi", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity"))
                    foreach (ManagementObject o in s.Get())
                        using (o)
                        {
                            try { b.FullChargeCapacity = Convert.ToInt64(o["FullChargedCapacity"]); } catch { }
                            break;
                        }
            }
            catch { }
        }

        /// <summary>
        /// Codes without a case, such as 10 or the 0 from a null property, read "Unknown".
        /// </summary>
        private static string StatusText(int code)
        {
            switch (code)
            {
                case 1: return "Discharging";
                case 2: return "On AC power";
                case 3: return "Fully charged";
                case 4: return "Low";
                case 5: return "Critical";
                case 6: return "Charging";
                case 7: return "Charging — high";
                case 8: return "Charging — low";
                case 9: return "Charging — critical";
                case 11: return "Partially charged";
                default: return "Unknown";
            }
        }

        private static string ChemistryText(int code)
        {
            switch (code)
            {
                case 1: return "Other";
                case 3: return "Lead acid";
                case 4: return "Nickel-cadmium";
                case 5: return "Nickel-metal hydride";
                case 6: return "Lithium-ion";
                case 7: return "Zinc-air";
                case 8: return "Lithium Polymer";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// For a line "Power Scheme GUID: &lt;id&gt;  (Balanced) *" the groups give the id and
        /// "Balanced"; the lazy name group stops at the first closing parenthesis. Output without
        /// that English label yields an empty list, and a null active GUID marks no plan.
        /// </summary>
        public static List<PowerPlan> GetPowerPlans()
        {
            var list = new List<PowerPlan>();
            try
            {
                var output = ProcessRunner.RunAndCapture("powercfg.exe", "/list", 20000) ?? "";
                var active = GetActivePlanGuid();
                var rx = new Regex(@"Power Scheme GUID:\s*([0-9a-fA-F-]+)\s*\((.*?)\)");
                foreach (Match m in rx.Matches(output))
                {
                    var guid = m.Groups[1].Value;
                    list.Add(new PowerPlan
                    {
                        Guid = guid,
                        Name = m.Groups[2].Value.Trim(),
                        IsActive = string.Equals(guid, active, StringComparison.OrdinalIgnoreCase)
                    });
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Takes the first run of hex digits and dashes after "GUID:"; null when nothing matches or
        /// the call throws.
        /// </summary>
        public static string GetActivePlanGuid()
        {
            try
            {
                var output = ProcessRunner.RunAndCapture("powercfg.exe", "/getactivescheme", 15000) ?? "";
                var m = Regex.Match(output, @"GUID:\s*([0-9a-fA-F-]+)");
                return m.Success ? m.Groups[1].Value : null;
            }
            catch { return null; }
        }

        public static void SetActivePlan(string guid, Action<string> log)
        {
            // Only a string that parses as a GUID reaches the powercfg argument line; anything
            // else returns without logging.
            if (!System.Guid.TryParse(guid, out _)) return;
            ProcessRunner.Run("powercfg.exe", "/setactive " + guid, log, 15000);
        }

        /// <summary>
        /// True only when HiberbootEnabled reads as 1; a missing value, another number or a read
        /// error gives false.
        /// </summary>
        public static bool IsFastStartupEnabled()
        {
            try
            {
                var v = RegistryHelper.Read("HKEY_LOCAL_MACHINE",
                    @"SYSTEM\CurrentControlSet\Control\Session Manager\Power", "HiberbootEnabled");
                return v != null && Convert.ToInt32(v) == 1;
            }
            catch { return false; }
        }

        public static void SetFastStartup(bool enabled, Action<string> log)
        {
            // Write stores the int as a DWORD. Registry errors are not caught, so the log line is
            // reached only after the write succeeds.
            RegistryHelper.Write("HKEY_LOCAL_MACHINE",
                @"SYSTEM\CurrentControlSet\Control\Session Manager\Power",
                "HiberbootEnabled", enabled ? 1 : 0);
            log(enabled ? "Fast Startup enabled." : "Fast Startup disabled.");
        }

        public static bool IsHibernateEnabled()
        {
            var output = ProcessRunner.RunAndCapture("powercfg.exe", "/a", 15000);
            if (output == null) return false;
            // "Hibernate" listed under "available sleep states" means it is on.
            int hibernate = output.IndexOf("Hibernate", StringComparison.OrdinalIgnoreCase);
            // For text listing "Hibernate" before the "not available" section, hibernate <
            // notAvailable and the result is true; if "Hibernate" appears only after that phrase,
            // false.
            int notAvailable = output.IndexOf("not available", StringComparison.OrdinalIgnoreCase);
            return hibernate >= 0 && (notAvailable < 0 || hibernate < notAvailable);
        }

        public static void SetHibernate(bool enabled, Action<string> log)
        {
            ProcessRunner.Run("powercfg.exe", enabled ? "/hibernate on" : "/hibernate off", log, 30000);
            log(enabled ? "Hibernate enabled." : "Hibernate disabled.");
        }

        public static string GetSleepStates()
        {
            // Passes the raw powercfg /a text through unchanged, including a null from
            // RunAndCapture.
            return ProcessRunner.RunAndCapture("powercfg.exe", "/a", 15000);
        }

        public static string GenerateBatteryReport(Action<string> log)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorraTia", StringTable.Sd());
                Directory.CreateDirectory(dir);
                // The name is stamped to the minute, so two reports in one minute share a path.
                // The path is quoted for folders with spaces, and success is judged only by the
                // file existing afterwards.
                var file = Path.Combine(dir, "battery-report-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".html");
                ProcessRunner.Run("powercfg.exe", "/batteryreport /output \"" + file + "\"", log, 60000);
                return File.Exists(file) ? file : null;
            }
            catch (Exception ex)
            {
                log("Battery report failed: " + ex.Message);
                return null;
            }
        }

        public static string GenerateEnergyReport(Action<string> log)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorraTia", StringTable.Sd());
                Directory.CreateDirectory(dir);
                var file = Path.Combine(dir, "energy-report-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".html");
                log("This takes about 60 seconds...");
                // The trace lasts 60 seconds, so the 180000 ms timeout leaves room for powercfg to
                // write the report.
                ProcessRunner.Run("powercfg.exe", "/energy /duration 60 /output \"" + file + "\"", log, 180000);
                return File.Exists(file) ? file : null;
            }
            catch (Exception ex)
            {
                log("Energy report failed: " + ex.Message);
                return null;
            }
        }
    }
}
