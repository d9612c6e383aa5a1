/*
 * Keeps a per-user JSON list of affinity profiles and applies them to processes as they start.
 * StartWatching subscribes to WMI process-start events. Each event reloads the profile file and
 * matches the started name with or without its .exe suffix. After a short wait it sets affinity
 * and priority by PID. RunAndExit keeps the watcher alive in a headless loop that rechecks the
 * license every minute; on exit it stops watching and deletes the watcher executable from the app
 * data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Diagnostics;

namespace NorraTia
{
    public static class CpuAffinityWatcher
    {
        /// <summary>
        /// Per-user file under local app data; SaveProfiles creates the NorraTia folder on the
        /// first write.
        /// </summary>
        private static readonly string ProfilesFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NorraTia", "CpuAffinityProfiles.json");

        /// <summary>
        /// The single WMI subscription, or null when not watching; only StartWatching assigns it
        /// and only StopWatching clears it.
        /// </summary>
        private static ManagementEventWatcher? _watcher;

        public static List<AffinityProfile> LoadProfiles()
        {
            // A missing, unreadable or malformed file, or one that deserializes to null, yields an
            // empty list, so callers never see a load failure.
            try
            {
                if (!File.Exists(ProfilesFile)) return new List<AffinityProfile>();
                var data = File.ReadAllBytes(ProfilesFile);
                using var ms = new MemoryStream(data);
                var ser = new DataContractJsonSerializer(typeof(List<AffinityProfile>));
                return (List<AffinityProfile>?)ser.ReadObject(ms) ?? new List<AffinityProfile>();
            }
            catch { return new List<AffinityProfile>(); }
        }

        /// <summary>
        /// Replaces the whole file with the given list; unlike LoadProfiles, I/O and serialization
        /// errors reach the caller.
        /// </summary>
        public static void SaveProfiles(List<AffinityProfile> profiles)
        {
            var dir = Path.GetDirectoryName(ProfilesFile)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            using var ms = new MemoryStream();
            var ser = new DataContractJsonSerializer(typeof(List<AffinityProfile>));
            ser.WriteObject(ms, profiles);
            File.WriteAllBytes(ProfilesFile, ms.ToArray());
        }

        public static void StartWatching()
        {
            // Drops any earlier subscription first so repeated calls never deliver the same start
            // event twice; errors creating or starting the query are swallowed and watching simply
            // does not begin.
            StopWatching();
            try
            {
                var query = new WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace");
                _watcher = new ManagementEventWatcher(query);
                _watcher.EventArrived += OnProcessStarted;
                _watcher.Start();
            }
            catch { }
        }

        public static void StopWatching()
        {
            if (_watcher != null)
            {
                try
                {
                    _watcher.Stop();
                    _watcher.EventArrived -= OnProcessStarted;
                    _watcher.Dispose();
                }
                catch { }
                finally { _watcher = null; }
            }
        }

        /// <summary>
        /// Runs on a WMI callback thread for every process start; profiles are read from disk each
        /// time, so edits saved through SaveProfiles apply without restarting the watcher.
        /// </summary>
        private static void OnProcessStarted(object sender, EventArrivedEventArgs e)
        {
            try
            {
                var name = e.NewEvent.Properties["ProcessName"]?.Value?.ToString() ?? "";
                // Strip .exe extension if present
                var nameNoExt = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    ? name[..^4] : name;
                int pid;
                // A missing or non-numeric ProcessID ends handling of this event.
                try { pid = Convert.ToInt32(e.NewEvent.Properties["ProcessID"]?.Value); }
                catch { return; }

                var profiles = LoadProfiles();
                foreach (var p in profiles)
                {
                    // A started "game.exe" matches a profile named "game" or "GAME.EXE", since
                    // case is ignored; only the first matching profile is applied.
                    if (string.Equals(p.ProcessName, nameNoExt, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(p.ProcessName, name, StringComparison.OrdinalIgnoreCase))
                    {
                        // Delay: let app start fully
                        System.Threading.Thread.Sleep(500);
                        // If the process exits during the 500 ms wait, ApplyProfile throws and the
                        // outer catch drops the event.
                        ApplyProfile(pid, p);
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>Applies an affinity profile to a running process by PID.</summary>
        public static void ApplyProfile(int pid, AffinityProfile profile)
        {
            // Throws when no process has this PID, so callers must be ready for the process to be
            // gone.
            using var proc = Process.GetProcessById(pid);
            // A mask of 0 leaves affinity unchanged and an empty priority leaves the priority
            // class unchanged; mask 5 (binary 101) pins the process to cores 0 and 2.
            if (profile.AffinityMask != 0)
                proc.ProcessorAffinity = (IntPtr)profile.AffinityMask;
            if (!string.IsNullOrEmpty(profile.Priority))
            {
                proc.PriorityClass = ParsePriority(profile.Priority);
            }
        }

        /// <summary>
        /// Decides whether the headless loop keeps running. A developer override, or no online
        /// check being due, counts as valid. Otherwise the stored key must pass local validation
        /// and then the online check, which blocks on the async call. Any exception returns true,
        /// so a failure while reading or checking keeps the watcher running.
        /// </summary>
        private static bool AffinityWatchHasValidatedLicense()
        {
            if (LicenseValidator.IsDeveloperOverrideActive())
                return true;
            if (!LicenseValidator.IsOnlineCheckDue())
                return true;
            try
            {
                var licenseKey = LicenseStore.Read();
                if (LicenseValidator.Validate(licenseKey) != LicenseStatus.Valid)
                    return false;
                var online = LicenseValidator.EnsureValidatedAsync(licenseKey).GetAwaiter().GetResult();
                return online == LicenseStatus.Valid;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>Headless mode: starts watching process events and runs indefinitely.</summary>
        public static void RunAndExit()
        {
            StartWatching();
            try
            {
                // The sleep comes first, so the first license check happens a minute after start;
                // the loop ends as soon as the check returns false.
                do
                    Thread.Sleep(60_000);
                while (AffinityWatchHasValidatedLicense());
            }
            catch (ThreadInterruptedException) { }
            catch { }
            finally
            {
                // Runs however the loop ends: events stop first, then the executable named by
                // NorraTiaLaunch is deleted from the app folder, with deletion errors ignored.
                StopWatching();
                try
                {
                    var appDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "NorraTia");
                    var watchPath = Path.Combine(appDir, NorraTiaLaunch.AffinityWatchExecutableName);
                    if (File.Exists(watchPath))
                        File.Delete(watchPath);
                }
                catch { }
            }
        }

        /// <summary>
        /// Matching is case-sensitive, so any other string, including "RealTime", "Normal" or
        /// "high", maps to Normal.
        /// </summary>
        public static ProcessPriorityClass ParsePriority(string priority) => priority switch
        {
            "Idle"          => ProcessPriorityClass.Idle,
            "BelowNormal"   => ProcessPriorityClass.BelowNormal,
            "AboveNormal"   => ProcessPriorityClass.AboveNormal,
            "High"          => ProcessPriorityClass.High,
            _               => ProcessPriorityClass.Normal
        };

        /// <summary>
        /// RealTime is reported as "High", so round-tripping through ParsePriority turns RealTime
        /// into High.
        /// </summary>
        public static string PriorityToString(ProcessPriorityClass priority) => priority switch
        {
            ProcessPriorityClass.Idle         => "Idle",
            ProcessPriorityClass.BelowNormal  => "BelowNormal",
            ProcessPriorityClass.AboveNormal  => "AboveNormal",
            ProcessPriorityClass.High         => "High",
            ProcessPriorityClass.RealTime     => "High",
            _                                 => "Normal"
        };

        /// Format a bitmask like 0b1010 as "1, 3"
        public static string FormatAffinityMask(long mask, int coreCount)
        {
            // Zero is shown as "All Cores", matching ApplyProfile, which leaves affinity unchanged
            // for 0; a mask whose set bits all lie at or above coreCount shows the same text.
            if (mask == 0) return "All Cores";
            var cores = new System.Text.StringBuilder();
            for (int i = 0; i < coreCount; i++)
            {
                // The 1L operand keeps the shift 64-bit, so bits for cores 32 and higher can be
                // tested.
                if ((mask & (1L << i)) != 0)
                {
                    if (cores.Length > 0) cores.Append(", ");
                    cores.Append(i);
                }
            }
            return cores.Length > 0 ? cores.ToString() : "All Cores";
        }
    }
}
