/*
 * Describes a fixed set of junk categories, measures them and deletes their files. A JunkCategory
 * either lists folders and exact file paths, which GetSize and Clean walk through the public
 * FolderSize and CleanFolder, or carries CustomSize and CustomClean delegates that take over
 * completely. Sizes and recovered byte counts come from FileInfo.Length read just before deletion.
 * Per-file and per-folder failures are caught so one locked item does not stop the rest. Progress
 * goes only through the log callback supplied by the caller.
 */
namespace NorraTia.Services;

public static class JunkCleanerService
{
    /// <summary>
    /// Falls back to C:\Windows when the WINDIR variable is not set.
    /// </summary>
    private static string WindowsDir() => Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows";
    private static string LocalAppData() => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public static List<JunkCategory> GetCategories()
    {
        // New JunkCategory objects are built on every call, so changes a caller makes to the
        // returned list do not carry over to later calls.
        var list = new List<JunkCategory>();
        // Temp folders.
        list.Add(new JunkCategory { Id = "temp", Name = "Temporary files", Description = "Windows + your TEMP folder — safe transient data.", Folders = new[] { Path.GetTempPath(), Path.Combine(WindowsDir(), "Temp") }, RecurseFiles = true, DefaultOn = true });
        list.Add(new JunkCategory { Id = "wupdate_cache", Name = "Windows Update downloads", Description = "Stale update packages. Windows downloads them again if needed.", Folders = new[] { Path.Combine(WindowsDir(), "SoftwareDistribution", "Download") }, RecurseFiles = true, DefaultOn = true });
        list.Add(new JunkCategory { Id = "delivery_opt", Name = "Delivery Optimization files", Description = "Update pieces cached for sharing with other PCs.", Folders = new[] { Path.Combine(WindowsDir(), "SoftwareDistribution", "DeliveryOptimization") }, RecurseFiles = true, DefaultOn = true });
        list.Add(new JunkCategory { Id = "prefetch", Name = "Prefetch cache", Description = ".pf files Windows will recreate as needed.", Folders = new[] { Path.Combine(WindowsDir(), "Prefetch") }, RecurseFiles = true, DefaultOn = true });
        // Patterns entries are exact file paths checked with File.Exists, not wildcards, so
        // MEMORY.DMP at the Windows root is sized and deleted as a single file alongside the two
        // folders.
        list.Add(new JunkCategory { Id = "crash_dumps", Name = "Crash dumps & logs", Description = "Windows crash diagnostics (safe).", Folders = new[] { Path.Combine(WindowsDir(), "Minidump"), Path.Combine(LocalAppData(), "CrashDumps") }, Patterns = new[] { Path.Combine(WindowsDir(), "MEMORY.DMP") }, RecurseFiles = true, DefaultOn = false });
        list.Add(new JunkCategory { Id = "wer", Name = "Error reports", Description = "Windows Error Reporting queues and archives.", Folders = new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "WER"), Path.Combine(LocalAppData(), "Microsoft", "Windows", "WER") }, RecurseFiles = true, DefaultOn = true });

        // The Explorer folder holds other files too, so these delegates match only thumbcache_*.db
        // at its top level instead of clearing the whole folder.
        list.Add(new JunkCategory
        {
            Id = "thumbcache", Name = "Thumbnail cache",
            Description = "Explorer thumbnail databases — regenerate on demand.",
            CustomSize = () => FolderSize(Path.Combine(LocalAppData(), "Microsoft", "Windows", "Explorer"), "thumbcache_*.db"),
            CustomClean = log => CleanFolder(Path.Combine(LocalAppData(), "Microsoft", "Windows", "Explorer"), "thumbcache_*.db", log),
            DefaultOn = false,
        });

        // Both delegates cover the same two FontCache folders with the same *.dat pattern, so the
        // size shown beforehand and the bytes reported after cleaning refer to the same files.
        list.Add(new JunkCategory
        {
            Id = "fontcache", Name = "Font cache",
            Description = "Windows font cache files — rebuilt automatically. Off by default.",
            CustomSize = () => FolderSize(Path.Combine(LocalAppData(), "FontCache"), "*.dat")
                              + FolderSize(Path.Combine(WindowsDir(), "ServiceProfiles", "LocalService", "AppData", "Local", "FontCache"), "*.dat"),
            CustomClean = log => CleanFolder(Path.Combine(LocalAppData(), "FontCache"), "*.dat", log)
                              + CleanFolder(Path.Combine(WindowsDir(), "ServiceProfiles", "LocalService", "AppData", "Local", "FontCache"), "*.dat", log),
            DefaultOn = false,
        });

        list.Add(new JunkCategory
        {
            Id = "live_kernel", Name = "Live kernel reports",
            Description = "Diagnostic dumps from driver resets. Off by default.",
            Folders = new[] { Path.Combine(WindowsDir(), "LiveKernelReports") },
            RecurseFiles = false,
            DefaultOn = false,
        });

        list.Add(new JunkCategory
        {
            Id = "recycle_bin", Name = "Recycle Bin",
            Description = "Empties the Recycle Bin. Off by default.",
            CustomSize = RecycleBinSize,
            CustomClean = log =>
            {
                // The size is taken before emptying because nothing is left to measure afterwards;
                // this estimate is returned only when EmptyRecycleBin reports Success, otherwise
                // 0.
                var size = RecycleBinSize();
                return RepairUtilities.EmptyRecycleBin(log).Success ? size : 0;
            },
            DefaultOn = false,
        });

        return list;
    }

    /// <summary>
    /// Returns the byte total for one category; the outer catch turns any exception, including one
    /// thrown by a CustomSize delegate, into 0.
    /// </summary>
    public static long GetSize(JunkCategory category)
    {
        try
        {
            // When CustomSize is set, Folders and Patterns are not looked at.
            if (category.CustomSize != null) return category.CustomSize();
            long total = 0;
            if (category.Folders != null)
                foreach (var f in category.Folders) total += FolderSize(f);
            if (category.Patterns != null)
                foreach (var p in category.Patterns)
                {
                    try { if (File.Exists(p)) total += new FileInfo(p).Length; } catch { }
                }
            return total;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Deletes a category's files and returns the bytes actually removed, so files that fail to
    /// delete add nothing. A CustomClean delegate replaces folder and pattern handling, and there
    /// is no outer catch here, so an exception from that delegate reaches the caller.
    /// </summary>
    public static long Clean(JunkCategory category, Action<string> log)
    {
        if (category.CustomClean != null) return category.CustomClean(log);
        long recovered = 0;
        if (category.Folders != null)
            foreach (var f in category.Folders) recovered += CleanFolder(f, log);
        if (category.Patterns != null)
            foreach (var p in category.Patterns)
            {
                // Length is read before File.Delete because the file cannot be measured
                // afterwards; a missing file is skipped silently, while a failure is logged with
                // its message and adds nothing.
                try { if (!File.Exists(p)) continue; var len = new FileInfo(p).Length; File.Delete(p); recovered += len; log($"  removed {p}"); } catch (Exception e) { log($"  skipped {p} — {e.Message}"); }
            }
        return recovered;
    }

    /// <summary>
    /// Recursive total of every file below path; unreadable files or folders add 0 instead of
    /// failing. Example: two 1 MB files plus a subfolder holding 3 MB give 5 MB.
    /// </summary>
    public static long FolderSize(string path)
    {
        long size = 0;
        try
        {
            if (!Directory.Exists(path)) return 0;
            foreach (var f in Directory.EnumerateFiles(path, "*", SearchOption.TopDirectoryOnly))
            {
                try { size += new FileInfo(f).Length; } catch { }
            }
            foreach (var d in Directory.EnumerateDirectories(path)) size += FolderSize(d);
        }
        catch { }
        return size;
    }

    /// <summary>
    /// Empties path but keeps the folder itself: top-level files are deleted one by one, then each
    /// subdirectory is removed recursively. removed counts only top-level files, while locked
    /// counts failed files plus each subdirectory whose deletion threw.
    /// </summary>
    public static long CleanFolder(string path, Action<string> log)
    {
        long recovered = 0; int removed = 0; int locked = 0;
        try
        {
            if (!Directory.Exists(path)) { log("  " + path + " — not present"); return 0; }
            foreach (var f in Directory.EnumerateFiles(path))
            {
                try
                {
                    var len = new FileInfo(f).Length;
                    // Clearing attributes first lets read-only files be deleted, which File.Delete
                    // would otherwise refuse.
                    File.SetAttributes(f, FileAttributes.Normal);
                    File.Delete(f);
                    recovered += len;
                    removed++;
                }
                catch { locked++; }
            }
            foreach (var d in Directory.EnumerateDirectories(path))
            {
                // A recursive delete can remove part of a tree before throwing, so the subfolder
                // is measured before and after and only the difference counts. Example: a 10 MB
                // folder with 6 MB still present afterwards adds 4 MB.
                var s = FolderSize(d); try { Directory.Delete(d, recursive: true); } catch { locked++; } recovered += s - FolderSize(d);
            }
        }
        catch (Exception ex) { log("  " + path + " — " + ex.Message); }
        // Runs even after the catch above logged an error, so each existing path gets one summary
        // line; a missing folder returned earlier with "not present".
        log("  " + path + " — " + removed + " removed" + (locked > 0 ? ", " + locked + " in use (skipped)" : ""));
        return recovered;
    }

    /// <summary>
    /// Looks only at the top directory of path, never subfolders, and returns 0 when the folder is
    /// missing.
    /// </summary>
    private static long FolderSize(string path, string pattern)
    {
        long s = 0;
        try
        {
            if (!Directory.Exists(path)) return 0;
            foreach (var f in Directory.GetFiles(path, pattern))
            {
                try { s += new FileInfo(f).Length; } catch { }
            }
        }
        catch { }
        return s;
    }

    /// <summary>
    /// Deletes only top-level matches, logs each file that fails by name, and stays silent when the
    /// folder is absent.
    /// </summary>
    private static long CleanFolder(string path, string pattern, Action<string> log)
    {
        long recovered = 0;
        try
        {
            if (!Directory.Exists(path)) return 0;
            foreach (var f in Directory.GetFiles(path, pattern))
            {
                try
                {
                    var len = new FileInfo(f).Length;
                    File.SetAttributes(f, FileAttributes.Normal);
                    File.Delete(f);
                    recovered += len;
                }
                catch { log("  " + Path.GetFileName(f) + " — in use (skipped)"); }
            }
        }
        catch (Exception ex) { log("  " + path + " — " + ex.Message); }
        return recovered;
    }

    // Very rough estimate via the Recycle Bin folder on each fixed drive.
    private static long RecycleBinSize()
    {
        long size = 0;
        try
        {
            // IsReady skips drives that cannot be queried; parts of $Recycle.Bin the process
            // cannot read add 0, so the total can fall short.
            foreach (var d in DriveInfo.GetDrives())
            {
                if (d.DriveType == DriveType.Fixed && d.IsReady)
                    size += FolderSize(Path.Combine(d.RootDirectory.FullName, "$Recycle.Bin"));
            }
        }
        catch { }
        return size;
    }
}
