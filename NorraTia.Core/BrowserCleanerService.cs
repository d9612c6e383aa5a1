/*
 * Finds browser profile folders on disk and clears chosen kinds of browsing data from them.
 * Chromium-family profiles are found under local app data and Firefox profiles under roaming app
 * data. Each data kind lists paths relative to a profile folder, one list per engine. MeasureKind
 * and Clean both resolve those paths through ChromiumOrGecko, then sum or delete what exists.
 * IsRunning maps a profile's browser name back to a process name so a caller can check for open
 * browsers before cleaning. The only shared state is the static KnownBrowsers table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace NorraTia.Services
{
    public sealed class BrowserProfile
    {
        public string Browser { get; set; }
        public string ProfileName { get; set; }
        public string Path { get; set; }
        public bool IsGecko { get; set; }
    }

    public sealed class BrowserDataKind
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool DefaultOn { get; set; }
        public string[] ChromiumPaths { get; set; }
        public string[] GeckoPaths { get; set; }
    }

    public static class BrowserCleanerService
    {
        /// <summary>
        /// Each entry holds a display name, a folder relative to LocalAppData, and a process name
        /// without ".exe" for GetProcessesByName. The Name must equal BrowserProfile.Browser,
        /// because IsRunning looks entries up by that string.
        /// </summary>
        static readonly (string Name, string UserDataPath, string Process)[] KnownBrowsers =
        {
            ("Chrome",      @"Google\Chrome\User Data",                       "chrome"),
            ("Edge",        @"Microsoft\Edge\User Data",                      "msedge"),
            ("Brave",       @"BraveSoftware\Brave-Browser\User Data",         "brave"),
            ("Vivaldi",     @"Vivaldi\User Data",                             "vivaldi"),
            ("Opera",       @"Opera Software\Opera Stable",                   "opera")
        };

        /// <summary>
        /// Both folders are read again on every access rather than cached.
        /// </summary>
        static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        static string RoamingAppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        public static List<BrowserProfile> FindProfiles()
        {
            List<BrowserProfile> profiles = new List<BrowserProfile>();

            foreach (var (browserName, userDataPath, _) in KnownBrowsers)
            {
                string userData = System.IO.Path.Combine(LocalAppData, userDataPath);
                if (!Directory.Exists(userData)) continue;
                // Only folders named "Default" or starting with "Profile " count as profiles. For
                // example, "Profile 2" is kept, while "Guest Profile" and "System Profile" are
                // skipped.
                foreach (string dir in Directory.GetDirectories(userData))
                {
                    string name = System.IO.Path.GetFileName(dir);
                    if (!name.Equals("Default", StringComparison.OrdinalIgnoreCase) &&
                        !name.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase))
                        continue;
                    profiles.Add(new BrowserProfile { Browser = browserName, ProfileName = name, Path = dir });
                }
            }

            // Every subfolder of the Firefox Profiles folder is taken with no name filter. IsGecko
            // makes the cleaning methods use GeckoPaths for these profiles.
            string gecko = System.IO.Path.Combine(RoamingAppData, @"Mozilla\Firefox\Profiles");
            if (Directory.Exists(gecko))
            {
                foreach (string dir in Directory.GetDirectories(gecko))
                    profiles.Add(new BrowserProfile { Browser = "Firefox", ProfileName = System.IO.Path.GetFileName(dir), Path = dir, IsGecko = true });
            }

            return profiles;
        }

        /// <summary>
        /// Builds a new list on every call, so a caller may change the entries freely. DefaultOn is
        /// the kind's initial selection. Each path is relative to a profile folder and may name
        /// either a file or a folder.
        /// </summary>
        public static List<BrowserDataKind> GetDataKinds()
        {
            return new List<BrowserDataKind>
            {
                new BrowserDataKind {
                    Id = "Cache", Name = "Cache", Description = "Cached web pages and images. Safe to clear - they rebuild as you browse.",
                    DefaultOn = true,
                    ChromiumPaths = new[] { "Cache", "Code Cache", @"Service Worker\CacheStorage", @"Service Worker\ScriptCache" },
                    GeckoPaths = new[] { "cache2", "startupCache" }
                },
                new BrowserDataKind {
                    Id = "Cookies", Name = "Cookies", Description = "Site login/session cookies. You may be signed out of sites afterwards.",
                    DefaultOn = false,
                    ChromiumPaths = new[] { @"Network\Cookies", @"Network\Cookies-journal", "Cookies" },
                    GeckoPaths = new[] { "cookies.sqlite" }
                },
                new BrowserDataKind {
                    Id = "History", Name = "History", Description = "Browsing history. This removes it from the browser's own history list.",
                    DefaultOn = false,
                    ChromiumPaths = new[] { "History-journal", "Visited Links", "History" },
                    GeckoPaths = new[] { "places.sqlite", "places.sqlite-wal" }
                },
                new BrowserDataKind {
                    Id = "Downloads", Name = "Download list", Description = "History of downloaded files. The files themselves on disk are kept.",
                    DefaultOn = true,
                    ChromiumPaths = new[] { "DownloadMetadata" },
                    GeckoPaths = new string[0]
                },
                new BrowserDataKind {
                    Id = "Storage", Name = "Site storage", Description = "Local storage, IndexedDB and service worker data. May log you out of web apps.",
                    DefaultOn = false,
                    ChromiumPaths = new[] { "Local Storage", "IndexedDB" },
                    GeckoPaths = new[] { "storage", "webappsstore.sqlite" }
                },
                new BrowserDataKind {
                    Id = "Thumbnails", Name = "Shortcut thumbnails", Description = "Cached preview images of pages in the new-tab page.",
                    DefaultOn = false,
                    ChromiumPaths = new[] { "Top Sites", "Top Sites-journal" },
                    GeckoPaths = new[] { "thumbnails" }
                }
            };
        }

        /// <summary>
        /// Missing paths add nothing, and an error on one path is ignored. The total can therefore
        /// be partial, but it never fails.
        /// </summary>
        public static long MeasureKind(BrowserProfile profile, BrowserDataKind kind)
        {
            long total = 0;
            foreach (string rel in ChromiumOrGecko(profile, kind))
            {
                string path = System.IO.Path.Combine(profile.Path, rel);
                try
                {
                    if (Directory.Exists(path)) total += JunkCleanerService.FolderSize(path);
                    else if (File.Exists(path)) total += new FileInfo(path).Length;
                }
                catch { }
            }
            return total;
        }

        public static bool IsRunning(string browserName)
        {
            // When no entry matches, FirstOrDefault returns a default tuple whose Process is null,
            // so the Firefox check decides. For example, "Firefox" gives "firefox", while an
            // unknown name gives null and the method returns false.
            var match = KnownBrowsers.FirstOrDefault(b => b.Name == browserName);
            string processName = match.Process ?? (browserName.Contains("Firefox") ? "firefox" : null);
            if (processName == null) return false;
            // If listing processes throws, the browser is reported as not running.
            try { return Process.GetProcessesByName(processName).Length > 0; }
            catch { return false; }
        }

        public static IEnumerable<string> RunningBrowsers(IEnumerable<BrowserProfile> profiles)
        {
            // Distinct checks each browser once even when it has several profiles. The query is
            // lazy, so processes are checked only when the result is enumerated.
            return profiles.Select(p => p.Browser).Distinct().Where(IsRunning);
        }

        /// <summary>
        /// Returns the number of bytes freed. For a folder, that figure comes from CleanFolder, and
        /// its per-item messages are dropped by the empty lambda. A failure on one path logs the
        /// path and exception type, then moves on to the next path.
        /// </summary>
        public static long Clean(BrowserProfile profile, BrowserDataKind kind, Action<string> log)
        {
            long freed = 0;
            foreach (string rel in ChromiumOrGecko(profile, kind))
            {
                string path = System.IO.Path.Combine(profile.Path, rel);
                try
                {
                    if (Directory.Exists(path)) freed += JunkCleanerService.CleanFolder(path, _ => { });
                    else if (File.Exists(path))
                    {
                        // The length is read before deleting, because it cannot be read once the
                        // file is gone.
                        long size = new FileInfo(path).Length;
                        File.Delete(path);
                        freed += size;
                    }
                }
                catch (Exception ex) { log("  skipped " + rel + " - " + ex.GetType().Name + "."); }
            }
            return freed;
        }

        static string[] ChromiumOrGecko(BrowserProfile b, BrowserDataKind k)
        {
            // A kind with a null path array for this engine yields an empty list, so callers can
            // loop without a null check.
            string[] arr = b.IsGecko ? k.GeckoPaths : k.ChromiumPaths;
            return arr ?? new string[0];
        }
    }
}
