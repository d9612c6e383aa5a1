/*
 * Lists installed programs from three Uninstall registry keys, starts a chosen program's own
 * uninstaller, then searches for and deletes what it left behind. ScanForLeftovers builds a list
 * of LeftoverItem from the program's DisplayName, Publisher, InstallLocation and KeyPath. Its
 * helpers keep that list free of items nested inside an already-found folder. The caller chooses
 * which items to pass to DeleteLeftovers. Each search step swallows its own errors, so a locked
 * folder or key only shortens the result.
 */
using System.Diagnostics;
using Microsoft.Win32;
using NorraTia.Services;

namespace NorraTia;

/// <summary>A program listed under one of the Uninstall keys; the properties are named like its registry values.</summary>
public class InstalledProgram
{
    public string DisplayName { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string DisplayVersion { get; set; } = "";
    /// <summary>Size in KB, as text.</summary>
    public string EstimatedSize { get; set; } = "";
    /// <summary>"yyyyMMdd".</summary>
    public string InstallDate { get; set; } = "";
    public string UninstallString { get; set; } = "";
    public string InstallLocation { get; set; } = "";
    /// <summary>Full path of the program's Uninstall key, e.g. HKEY_LOCAL_MACHINE\SOFTWARE\...\Uninstall\{id}.</summary>
    public string KeyPath { get; set; } = "";
}

/// <summary>
/// Decides how DeleteLeftovers removes an item; File and Shortcut share one branch there.
/// </summary>
public enum LeftoverType { File, Folder, RegistryKey, RegistryValue, Shortcut }

/// <summary>Something an uninstalled program left behind.</summary>
public class LeftoverItem
{
    /// <summary>The file, folder or shortcut; for registry items the full key path.</summary>
    public string Path { get; set; } = "";
    /// <summary>For RegistryValue items, the value under the key.</summary>
    public string ValueName { get; set; } = "";
    public string Description { get; set; } = "";
    public long SizeBytes { get; set; }
    public LeftoverType Type { get; set; }
}

/// <summary>Lists installed programs, runs their uninstallers and finds and removes what they leave behind.</summary>
public static class UninstallerUtils
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Full hive names, because KeyPath is built from them and KeyExists later splits it at the
    /// first backslash to find the root.
    /// </summary>
    private static readonly (string Hive, string Key)[] UninstallKeys =
    {
        ("HKEY_LOCAL_MACHINE", UninstallKey),
        ("HKEY_LOCAL_MACHINE", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
        ("HKEY_CURRENT_USER", UninstallKey),
    };

    // Names shared by many programs: a leftover search must never offer these keys or folders.
    private static readonly string[] SharedNames = { "Microsoft", "Windows", "Classes", "Policies", "WOW6432Node", "Common Files", "Packages", "Programs" };

    public static List<InstalledProgram> GetInstalledPrograms()
    {
        var programs = new List<InstalledProgram>();
        foreach (var (hive, keyPath) in UninstallKeys)
        {
            try
            {
                using RegistryKey? key = RegistryHelper.Root(hive).OpenSubKey(keyPath, false);
                // A hive without this key is skipped, and an error opening or enumerating it skips
                // only that key.
                if (key == null) continue;
                foreach (string sub in key.GetSubKeyNames())
                {
                    try
                    {
                        using RegistryKey? entry = key.OpenSubKey(sub, false);
                        if (entry == null) continue;
                        string name = Text(entry, "DisplayName");
                        string uninstall = Text(entry, "UninstallString");
                        // Entries without a name or an uninstall command are not offered, nor
                        // those with a SystemComponent DWORD of 1. A program listed under more
                        // than one key appears once per key.
                        if (name.Length == 0 || uninstall.Length == 0) continue;
                        if (entry.GetValue("SystemComponent") is int system && system == 1) continue;

                        // InstallLocation is stripped of surrounding quotes below so it can be
                        // compared as a path.
                        programs.Add(new InstalledProgram
                        {
                            DisplayName = name,
                            Publisher = Text(entry, "Publisher"),
                            DisplayVersion = Text(entry, "DisplayVersion"),
                            EstimatedSize = Text(entry, "EstimatedSize"),
                            InstallDate = Text(entry, "InstallDate"),
                            UninstallString = uninstall,
                            InstallLocation = Text(entry, "InstallLocation").Trim('"'),
                            KeyPath = hive + "\\" + keyPath + "\\" + sub
                        });
                    }
                    catch { }
                }
            }
            catch { }
        }
        // Sorted by display name in the current culture, ignoring case.
        return programs.OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// A missing value comes back as an empty string, and every value is trimmed.
    /// </summary>
    private static string Text(RegistryKey key, string valueName) => Convert.ToString(key.GetValue(valueName))?.Trim() ?? "";

    /// <summary>Runs the program's own uninstaller, waits for it and returns its exit code (-1 if it could not start).</summary>
    public static int RunUninstaller(InstalledProgram program, Action<string> log)
    {
        string command = Environment.ExpandEnvironmentVariables(program.UninstallString.Trim());
        // Environment variables are expanded first. When no path can be extracted, the first
        // space-separated word is used.
        string exe = RegistryScannerUtils.ExtractExecutablePath(command) ?? command.Split(' ')[0]; // null: a bare name such as MsiExec.exe
        if (!File.Exists(exe))
        {
            // An unquoted path with spaces and arguments: cut after ".exe".
            int end = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (end > 0 && File.Exists(command.Substring(0, end + 4))) exe = command.Substring(0, end + 4);
        }
        int at = command.IndexOf(exe, StringComparison.OrdinalIgnoreCase);
        string arguments = at < 0 ? "" : command.Substring(at + exe.Length).TrimStart('"').Trim();

        log("Running " + exe + (arguments.Length > 0 ? " " + arguments : ""));
        try
        {
            // Shell execute, not ProcessRunner: uninstallers are windows the user answers, and many ask to run as administrator.
            using var process = Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = true });
            if (process == null) return -1;
            // Blocks until the uninstaller process exits, and its exit code is returned.
            process.WaitForExit();
            log("The uninstaller exited with code " + process.ExitCode + ".");
            return process.ExitCode;
        }
        catch (Exception ex)
        {
            log("Could not start the uninstaller: " + ex.Message);
            return -1;
        }
    }

    /// <summary>Looks for the folders, files, shortcuts and registry entries a program left behind.</summary>
    public static List<LeftoverItem> ScanForLeftovers(InstalledProgram program, Action<string> log)
    {
        var found = new List<LeftoverItem>();
        var names = NamesOf(program.DisplayName);
        string publisher = program.Publisher.Trim();
        // Publisher folders and keys are searched only when the publisher is longer than one
        // character, is not a shared name and is valid as a file name.
        bool usePublisher = publisher.Length > 1 && !IsShared(publisher) && publisher.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

        // Folders: the install location, then folders named after the program (or publisher\program) in the usual places.
        log("Looking for folders...");
        string[] programRoots = Folders(Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86);
        string[] dataRoots = Folders(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.LocalApplicationData);
        // Some programs record a shared folder (Program Files, the user profile) or a folder inside Windows (System32)
        // as their install location: never offer that.
        string[] windowsRoots = Folders(Environment.SpecialFolder.Windows);
        string[] sharedRoots = programRoots.Concat(dataRoots).Concat(windowsRoots)
            .Concat(Folders(Environment.SpecialFolder.UserProfile)).ToArray();
        // The install location is kept only if it is longer than three characters, is neither a
        // shared root nor a parent of one, and does not lie inside Windows. So C:\ and C:\Program
        // Files are refused, while C:\Program Files\App is kept.
        string location = program.InstallLocation.Length > 3 && !sharedRoots.Any(r => IsUnder(r, program.InstallLocation))
            && !windowsRoots.Any(w => IsUnder(program.InstallLocation, w))
            ? program.InstallLocation : "";
        if (location.Length > 0 && Directory.Exists(location))
            AddFolder(found, location, "Install folder");

        // Each name is tried directly in every program and data root and, when allowed, under the
        // publisher's folder; AddFolder ignores paths that do not exist.
        foreach (string root in programRoots.Concat(dataRoots))
        {
            foreach (string name in names)
            {
                AddFolder(found, Path.Combine(root, name), "Program folder");
                if (usePublisher) AddFolder(found, Path.Combine(root, publisher, name), "Program folder");
            }
            if (usePublisher)
            {
                // The publisher's folder only when nothing but this program's folder is in it.
                string publisherDir = Path.Combine(root, publisher);
                try
                {
                    // The publisher folder is added only when every entry in it is already a found
                    // item, which is also true for an empty folder. AddFolder then replaces those
                    // items with the publisher folder.
                    if (Directory.Exists(publisherDir) && Directory.EnumerateFileSystemEntries(publisherDir)
                            .All(e => found.Any(f => SamePath(f.Path, e))))
                        AddFolder(found, publisherDir, "Publisher folder");
                }
                catch { }
            }
        }

        // Loose files named after the program in the data folders (settings and logs).
        foreach (string root in dataRoots)
        {
            try
            {
                // Only files directly in each data root are taken, and only those whose name
                // without extension equals one of the names.
                foreach (string file in Directory.EnumerateFiles(root))
                    if (names.Contains(Path.GetFileNameWithoutExtension(file), StringComparer.OrdinalIgnoreCase))
                        found.Add(new LeftoverItem { Path = file, Type = LeftoverType.File, Description = "Program file", SizeBytes = new FileInfo(file).Length });
            }
            catch { }
        }

        // Shortcuts into the program's folders (also when the uninstaller already removed the install folder),
        // and Start-menu folders named after the program.
        log("Looking for shortcuts...");
        // Captured before the Start menu step, plus the install location even if it no longer
        // exists, so shortcuts into a deleted install folder are still matched.
        var folders = found.Where(f => f.Type == LeftoverType.Folder).Select(f => f.Path).ToList();
        if (location.Length > 0) folders.Add(location);
        foreach (string startMenu in Folders(Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.Programs))
            foreach (string name in names)
                AddFolder(found, Path.Combine(startMenu, name), "Start menu folder");
        // Start menu roots are searched recursively and desktops only at their top level;
        // inaccessible folders are skipped.
        foreach (var (linkRoot, recurse) in Folders(Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.Programs)
                     .Select(r => (r, true))
                     .Concat(Folders(Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.DesktopDirectory)
                         .Select(r => (r, false))))
        {
            try
            {
                var options = new EnumerationOptions { RecurseSubdirectories = recurse, IgnoreInaccessible = true };
                foreach (string link in Directory.EnumerateFiles(linkRoot, "*.lnk", options))
                {
                    // A shortcut inside an already-found folder is left out, since it goes with
                    // that folder.
                    if (IsInside(found, link)) continue;
                    string? target = RegistryScannerUtils.GetShortcutTarget(link);
                    if (!string.IsNullOrEmpty(target) && folders.Any(f => IsUnder(target, f)))
                        found.Add(new LeftoverItem { Path = link, Type = LeftoverType.Shortcut, Description = "Shortcut to " + target });
                }
            }
            catch { }
        }

        // Registry: the Uninstall key itself, the program's settings key, and Run entries into its folders.
        log("Looking in the registry...");
        // The program's own Uninstall key is offered when it still exists after the uninstaller
        // ran.
        if (program.KeyPath.Length > 0 && KeyExists(program.KeyPath))
            found.Add(new LeftoverItem { Path = program.KeyPath, Type = LeftoverType.RegistryKey, Description = "Uninstall entry" });
        foreach (string hive in new[] { "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE" })
        {
            foreach (string software in new[] { "SOFTWARE", @"SOFTWARE\WOW6432Node" })
            {
                foreach (string name in names)
                {
                    // For each hive and each SOFTWARE or WOW6432Node branch, every name is tried
                    // as a key there and, when the publisher is allowed, under the publisher's
                    // key. Paths already in the list are skipped.
                    foreach (string key in usePublisher ? new[] { software + "\\" + name, software + "\\" + publisher + "\\" + name } : new[] { software + "\\" + name })
                    {
                        string full = hive + "\\" + key;
                        if (KeyExists(full) && !found.Any(f => f.Type == LeftoverType.RegistryKey && f.Path.Equals(full, StringComparison.OrdinalIgnoreCase)))
                            found.Add(new LeftoverItem { Path = full, Type = LeftoverType.RegistryKey, Description = "Program settings" });
                    }
                }
            }
            try
            {
                using RegistryKey? run = RegistryHelper.Root(hive).OpenSubKey(RunKey, false);
                foreach (string value in run?.GetValueNames() ?? Array.Empty<string>())
                {
                    // A Run value counts when the executable in its command lies inside one of the
                    // collected folders. The item records the Run key path and the value name.
                    string exe = RegistryScannerUtils.ExtractExecutablePath(Convert.ToString(run!.GetValue(value)) ?? "") ?? "";
                    if (exe.Length > 0 && folders.Any(f => IsUnder(exe, f)))
                        found.Add(new LeftoverItem { Path = hive + "\\" + RunKey, ValueName = value, Type = LeftoverType.RegistryValue, Description = "Starts with Windows: " + value });
                }
            }
            catch { }
        }

        log(found.Count + " leftover item(s) found.");
        return found;
    }

    /// <summary>The program's name, and the name without a trailing version or architecture ("7-Zip 23.01 (x64)" → "7-Zip").</summary>
    private static List<string> NamesOf(string displayName)
    {
        var names = new List<string>();
        string name = displayName.Trim();
        // Strips one or more trailing pieces, each either an architecture word, optionally
        // bracketed, or a version number after whitespace. For 7-Zip 23.01 (x64), both (x64) and
        // 23.01 go, leaving 7-Zip.
        string bare = System.Text.RegularExpressions.Regex.Replace(name,
            @"(\s*[\(\[]?\b(x64|x86|64-bit|32-bit)\b[\)\]]?|\s+v?\d+(\.\d+)+\S*)+\s*$", "",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
        // A name is kept only when it is longer than one character, valid as a file name, not a
        // shared name and not already present, so the list holds zero, one or two names.
        foreach (string n in new[] { name, bare })
            if (n.Length > 1 && n.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !IsShared(n) && !names.Contains(n, StringComparer.OrdinalIgnoreCase))
                names.Add(n);
        return names;
    }

    /// <summary>
    /// GetFolderPath gives an empty string for an unavailable folder. Those and folders that do not
    /// exist are dropped, and duplicates are removed ignoring case.
    /// </summary>
    private static string[] Folders(params Environment.SpecialFolder[] folders) =>
        folders.Select(Environment.GetFolderPath).Where(f => f.Length > 0 && Directory.Exists(f)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    private static bool IsShared(string name) => SharedNames.Contains(name, StringComparer.OrdinalIgnoreCase);

    private static void AddFolder(List<LeftoverItem> found, string path, string description)
    {
        // Nothing is added when the folder is missing or already inside a found folder.
        if (!Directory.Exists(path) || IsInside(found, path)) return;
        // A folder found now replaces any already-found items inside it.
        found.RemoveAll(f => f.Type is LeftoverType.Folder or LeftoverType.File or LeftoverType.Shortcut && IsUnder(f.Path, path));
        found.Add(new LeftoverItem { Path = path, Type = LeftoverType.Folder, Description = description, SizeBytes = FolderSize(path) });
    }

    private static bool IsInside(List<LeftoverItem> found, string path) =>
        found.Any(f => f.Type == LeftoverType.Folder && IsUnder(path, f.Path));

    private static bool SamePath(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(a), Path.TrimEndingDirectorySeparator(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>True when path is folder itself or lies inside it.</summary>
    private static bool IsUnder(string path, string folder)
    {
        string f = Path.TrimEndingDirectorySeparator(folder);
        // The added separator keeps C:\App from matching C:\App2, while SamePath lets the folder
        // match itself.
        return SamePath(path, f) || path.StartsWith(f + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static long FolderSize(string path)
    {
        try
        {
            // Reparse points are skipped so junctions and symbolic links do not add the size of
            // their targets; an error gives 0.
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            return new DirectoryInfo(path).EnumerateFiles("*", options).Sum(f => f.Length);
        }
        catch { return 0; }
    }

    private static bool KeyExists(string fullKeyPath)
    {
        try
        {
            // Without a backslash, IndexOf returns -1, Substring throws and the catch reports
            // false.
            int slash = fullKeyPath.IndexOf('\\');
            using RegistryKey? key = RegistryScannerUtils.GetRootKey(fullKeyPath.Substring(0, slash))?.OpenSubKey(fullKeyPath.Substring(slash + 1), false);
            return key != null;
        }
        catch { return false; }
    }

    /// <summary>Deletes the chosen leftovers; registry items should be exported first. Returns how many went and how many did not.</summary>
    public static (int removed, int failed) DeleteLeftovers(List<LeftoverItem> items, Action<string> log)
    {
        int removed = 0, failed = 0;
        foreach (LeftoverItem item in items)
        {
            try
            {
                bool ok;
                switch (item.Type)
                {
                    case LeftoverType.Folder:
                        if (Directory.Exists(item.Path))
                        {
                            // Read-only flags are cleared first because a recursive delete can
                            // fail on read-only files; reparse points are skipped while clearing.
                            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
                            foreach (FileInfo file in new DirectoryInfo(item.Path).EnumerateFiles("*", options))
                                if (file.IsReadOnly) file.IsReadOnly = false;
                            Directory.Delete(item.Path, true);
                        }
                        // Success is judged by absence afterwards, so an item that is already gone
                        // counts as removed.
                        ok = !Directory.Exists(item.Path);
                        break;
                    case LeftoverType.RegistryKey:
                        // Registry items take the returned bool from RegistryScannerUtils as
                        // success.
                        ok = RegistryScannerUtils.DeleteRegistrySubKeyTree(item.Path);
                        break;
                    case LeftoverType.RegistryValue:
                        ok = RegistryScannerUtils.DeleteRegistryValue(item.Path, item.ValueName);
                        break;
                    default: // File, Shortcut
                        if (File.Exists(item.Path))
                        {
                            File.SetAttributes(item.Path, FileAttributes.Normal);
                            File.Delete(item.Path);
                        }
                        ok = !File.Exists(item.Path);
                        break;
                }

                string what = item.Type == LeftoverType.RegistryValue ? item.Path + " → " + item.ValueName : item.Path;
                if (ok) { removed++; log("Deleted " + what); }
                else { failed++; log("Could not delete " + what); }
            }
            catch (Exception ex)
            {
                // An exception counts this item as failed, and the loop continues with the next
                // one.
                failed++;
                log("Could not delete " + item.Path + ": " + ex.Message);
            }
        }
        return (removed, failed);
    }
}
