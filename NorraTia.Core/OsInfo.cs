/*
 * Collects Windows version details, edition and boot time once into static properties that other
 * code reads. Initialize must run first; until then the numbers are 0, the strings null and
 * BootTime DateTime.MinValue.
 */
using System;
using App.Resources;

namespace NorraTia
{
    /// <summary>
    /// The Windows version, edition and boot time.
    /// </summary>
    public static class OsInfo
    {
        public static int MajorVersion { get; private set; }
        public static int MinorVersion { get; private set; }
        public static int BuildNumber { get; private set; }
        public static string Edition { get; private set; }
        public static string DisplayVersion { get; private set; }
        public static string FullVersionString { get; private set; }
        public static bool IsWindows10 { get; private set; }
        public static bool IsWindows11 { get; private set; }
        public static DateTime BootTime { get; private set; }

        public static void Initialize()
        {
            var osv = Environment.OSVersion;
            MajorVersion = osv.Version.Major;
            MinorVersion = osv.Version.Minor;
            BuildNumber = osv.Version.Build;
            // Both flags need major version 10 and split on build 22000; build 22631 counts as 11
            // and build 19045 as 10. Any other major version sets neither flag.
            IsWindows11 = MajorVersion == 10 && BuildNumber >= 22000;
            IsWindows10 = MajorVersion == 10 && BuildNumber < 22000;

            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringTable.LookupString324()))
                {
                    // If the key is missing or reading it throws, DisplayVersion and Edition stay
                    // null, and the interpolation below renders them as empty text.
                    if (key != null)
                    {
                        DisplayVersion = key.GetValue(StringTable.LookupString325()) as string ?? StringTable.LookupString8();
                        Edition = key.GetValue(StringTable.LookupString326()) as string ?? StringTable.LookupString8();
                    }
                }
            }
            catch { }

            string osName = IsWindows11 ? StringTable.LookupString329() : (IsWindows10 ? StringTable.LookupString328() : StringTable.LookupString327() + MajorVersion);
            FullVersionString = $"{osName}{StringTable.LookupString299()}{DisplayVersion}{StringTable.LookupString330()}{BuildNumber}{StringTable.LookupString331()}{Edition}";
            // Environment.TickCount64 is the number of milliseconds since the system started, so
            // subtracting it from the current time gives the boot moment.
            BootTime = DateTime.Now.AddMilliseconds(-Environment.TickCount64);
        }

        public static string GetUptimeString()
        {
            var uptime = DateTime.Now - BootTime;
            // From one day on, the string gives whole days, hours and minutes; 26 h 5 min reads as
            // 1 day, 2 h, 5 min, and shorter uptimes give only hours and minutes.
            if (uptime.TotalDays >= 1)
                return $"{(int)uptime.TotalDays}{StringTable.LookupString332()}{uptime.Hours}{StringTable.LookupString333()}{uptime.Minutes}{StringTable.LookupString334()}";
            return $"{uptime.Hours}{StringTable.LookupString333()}{uptime.Minutes}{StringTable.LookupString334()}";
        }
    }
}
