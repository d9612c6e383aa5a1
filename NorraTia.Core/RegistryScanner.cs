/*
 * Finds registry entries and Start Menu shortcuts that point at files, keys or folders that no
 * longer exist, and later deletes the ones a caller passes back. RunScan runs up to eight scanner
 * methods chosen by a flag array. Each scanner returns RegistryIssue records whose Category,
 * KeyPath and ValueName also decide how CleanIssues removes the entry. The registry scanners add
 * an issue only after a write-access probe on the entry's key succeeds, and the shortcut scanner
 * adds one only after the shortcut's folder rules can be read. Paths taken from registry values
 * pass through ResolveCommandPath or ExtractExecutablePath before existence checks, and KeyPath
 * strings are mapped back to a hive by SplitFullPath and GetRootKey.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using App.Resources;

namespace NorraTia
{
    /// <summary>
    /// All members are static and the only stored state is the read-only categoryNames array; each
    /// scan and clean call opens and disposes its own registry keys.
    /// </summary>
    public static class RegistryScannerUtils
    {
        // Category names, in the same order as the scanners in RunScan.
        private static readonly string[] categoryNames = new[] { StringTable.GetString705(), StringTable.GetString710(), StringTable.GetString720(), StringTable.GetString725(), StringTable.GetString733(), StringTable.GetString739(), StringTable.GetString744(), StringTable.GetString747() };

        /// <summary>
        /// Returns a copy, so callers can change the result without altering the names RunScan
        /// logs. The position of each name is the flag index expected in enabledCategories.
        /// </summary>
        public static string[] Categories => (string[])categoryNames.Clone();

        // ---------- Scan ----------

        public static List<RegistryIssue> RunScan(bool[] enabledCategories, Action<string> log)
        {
            var result = new List<RegistryIssue>();
            // Index i here must line up with categoryNames[i] and enabledCategories[i]; inserting
            // a scanner anywhere but the end shifts which flag turns on which scan.
            var scanners = new Func<Action<string>, List<RegistryIssue>>[]
            {
                ScanUninstaller,     // 0
                ScanSharedDLL,       // 1
                ScanFileExtensions,  // 2
                ScanActiveSetup,     // 3
                ScanServices,        // 4
                ScanWindowsFiles,    // 5
                ScanStartupRun,      // 6
                ScanBrokenShortcuts  // 7
            };

            for (int i = 0; i < scanners.Length; i++)
            {
                // A null flag array runs nothing, and an array shorter than eight leaves the
                // trailing scanners off; e.g. {true, false, true} runs only ScanUninstaller and
                // ScanFileExtensions.
                if (enabledCategories == null || i >= enabledCategories.Length || !enabledCategories[i]) continue;

                log($"{StringTable.GetString697()}{categoryNames[i]}{StringTable.GetString698()}");
                try
                {
                    // Scanners catch and log most of their own errors, so this catch covers what
                    // escapes them; a failing scanner adds nothing and the loop moves on to the
                    // next index.
                    var found = scanners[i](log);
                    result.AddRange(found);
                    log($"{StringTable.GetString699()}{found.Count}{StringTable.GetString700()}");
                }
                catch (Exception ex)
                {
                    log($"{StringTable.GetString701()}{categoryNames[i]}{StringTable.LookupString218()}{ex.Message}");
                }
            }

            // Total number of issues gathered across all enabled scanners.
            log($"{StringTable.GetString702()}{result.Count}");
            return result;
        }

        // 1. Values under the key whose names are files that no longer exist
        private static List<RegistryIssue> ScanUninstaller(Action<string> log)
        {
            var issues = new List<RegistryIssue>();
            try
            {
                // The write probe runs once for the whole key before any value is read; without
                // write access the category logs a note and returns an empty list.
                if (!HasSubKeyWithWriteAccess(Registry.LocalMachine, StringTable.GetString703()))
                {
                    log(StringTable.GetString704());
                    return issues;
                }

                using var key = Registry.LocalMachine.OpenSubKey(StringTable.GetString703());
                if (key == null) return issues;

                // Each value name is itself treated as a file path and the value data is never
                // read; the unnamed default value has an empty name and is skipped.
                foreach (var valueName in key.GetValueNames())
                {
                    try
                    {
                        if (string.IsNullOrEmpty(valueName)) continue;
                        if (File.Exists(valueName)) continue;
                        // CleanIssues deletes this category's entry as a single value named
                        // ValueName under KeyPath, so KeyPath must use the root-backslash-subkey
                        // form that SplitFullPath and GetRootKey accept.
                        issues.Add(new RegistryIssue
                        {
                            Category = StringTable.GetString705(),
                            KeyPath = StringTable.GetString706(),
                            ValueName = valueName,
                            Description = StringTable.GetString707() + valueName
                        });
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                log(StringTable.GetString708() + ex.Message);
            }

            return issues;
        }

        // 2. Classes root entries whose default value names a key that does not exist
        private static List<RegistryIssue> ScanSharedDLL(Action<string> log)
        {
            var issues = new List<RegistryIssue>();
            try
            {
                var classesRoot = Registry.ClassesRoot;
                var progIds = classesRoot.GetSubKeyNames();
                foreach (var progId in progIds)
                {
                    try
                    {
                        // Only top-level ClassesRoot keys whose names begin with the table prefix
                        // are examined; each one's default string value is taken as the name of
                        // another ClassesRoot key.
                        if (!progId.StartsWith(StringTable.LookupString178())) continue;
                        using var sub = classesRoot.OpenSubKey(progId);
                        if (sub == null) continue;
                        var defaultValue = sub.GetValue(null) as string;
                        if (string.IsNullOrEmpty(defaultValue)) continue;

                        // A missing target key, not a missing file, is what makes the entry an
                        // issue; if the named key exists the entry is left alone.
                        using var inproc = classesRoot.OpenSubKey(defaultValue);
                        if (inproc == null)
                        {
                            // The string overload is used, so the joined path must start with a
                            // hive name GetRootKey recognises; otherwise the probe returns false
                            // and the entry is dropped without a log line.
                            if (!HasSubKeyWithWriteAccess(StringTable.GetString709() + progId)) continue;
                            // ValueName is the marker that CleanIssues treats as whole-key
                            // removal, so cleaning this issue deletes the entire subkey tree at
                            // KeyPath rather than one value.
                            issues.Add(new RegistryIssue
                            {
                                Category = StringTable.GetString710(),
                                KeyPath = StringTable.GetString709() + progId,
                                ValueName = StringTable.GetString711(),
                                Description = StringTable.GetString712() + defaultValue + StringTable.GetString713()
                            });
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                log(StringTable.GetString714() + ex.Message);
            }

            return issues;
        }

        // 3. File extensions: entries pointing to non-existent files
        private static List<RegistryIssue> ScanFileExtensions(Action<string> log)
        {
            var issues = new List<RegistryIssue>();
            try
            {
                // This opens a subkey of ClassesRoot, not the root itself; the extension names
                // walked below are its direct subkeys.
                using var classesRoot = Registry.ClassesRoot.OpenSubKey(StringTable.GetString715());
                if (classesRoot == null) return issues;

                foreach (var extKey in classesRoot.GetSubKeyNames())
                {
                    try
                    {
                        // Two fixed child key names are tried under each extension, and each one
                        // that exists with a non-empty default value is checked on its own, so one
                        // extension can yield two issues.
                        foreach (var sub in new[] { StringTable.GetString716(), StringTable.GetString717() })
                        {
                            using var progIdKey = classesRoot.OpenSubKey(extKey + StringTable.GetString718() + sub);
                            if (progIdKey == null) continue;
                            var progId = progIdKey.GetValue(null) as string;
                            if (string.IsNullOrEmpty(progId)) continue;

                            // A null result means no path with a directory could be taken from the
                            // value and nothing is reported; a non-null path that does not exist
                            // is reported.
                            var commandPath = ResolveCommandPath(progId);
                            if (!string.IsNullOrEmpty(commandPath) && !File.Exists(commandPath))
                            {
                                var fullKeyPath = StringTable.GetString719() + extKey + StringTable.GetString718() + sub;
                                // The probe is on the extension key, one level above KeyPath; with
                                // the whole-key marker as ValueName, cleaning removes only the
                                // child key tree at fullKeyPath.
                                if (!HasSubKeyWithWriteAccess(StringTable.GetString719() + extKey)) continue;
                                issues.Add(new RegistryIssue
                                {
                                    Category = StringTable.GetString720(),
                                    KeyPath = fullKeyPath,
                                    ValueName = StringTable.GetString711(),
                                    Description = StringTable.GetString721() + progId
                                });
                            }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                log(StringTable.GetString722() + ex.Message);
            }

            return issues;
        }

        // extracts a file path from a command-like value
        private static string ResolveCommandPath(string command)
        {
            if (string.IsNullOrEmpty(command)) return null;
            string trimmed = command.Trim();
            trimmed = System.Environment.ExpandEnvironmentVariables(trimmed);
            // A null from ExtractExecutablePath, for empty input or a bare program name, passes
            // straight through, and a path naming an existing file is returned unchanged.
            trimmed = ExtractExecutablePath(trimmed);
            if (trimmed == null || File.Exists(trimmed)) return trimmed;
            // Otherwise the text before the first space is tried as a file.
            int space = trimmed.IndexOf(' ');
            if (space > 0)
            {
                var candidate = trimmed.Substring(0, space);
                if (File.Exists(candidate)) return candidate;
            }
            // When no candidate exists the whole unresolved text is returned, so callers get a
            // non-empty path that fails File.Exists and report it as missing.
            return trimmed;
        }

        // 4. Subkeys whose default value points to a missing file
        private static List<RegistryIssue> ScanActiveSetup(Action<string> log)
        {
            var issues = new List<RegistryIssue>();
            try
            {
                using var mainKey = Registry.LocalMachine.OpenSubKey(StringTable.GetString723());
                if (mainKey == null) return issues;

                foreach (var subKeyName in mainKey.GetSubKeyNames())
                {
                    try
                    {
                        using var subKey = mainKey.OpenSubKey(subKeyName);
                        if (subKey == null) continue;
                        // Only the subkey's default value is read; subkeys without a non-empty
                        // default string are skipped.
                        var stubPath = subKey.GetValue(null) as string;
                        if (string.IsNullOrEmpty(stubPath)) continue;

                        stubPath = ResolveCommandPath(stubPath);
                        if (!string.IsNullOrEmpty(stubPath) && !File.Exists(stubPath))
                        {
                            // fullKeyPath is built from its own table prefix rather than from
                            // mainKey, and the probe resolves it through GetRootKey, so an
                            // unrecognised root drops the entry.
                            var fullKeyPath = StringTable.GetString724() + subKeyName;
                            if (!HasSubKeyWithWriteAccess(fullKeyPath)) continue;
                            issues.Add(new RegistryIssue
                            {
                                Category = StringTable.GetString725(),
                                KeyPath = fullKeyPath,
                                ValueName = StringTable.GetString711(),
                                Description = StringTable.GetString726() + stubPath
                            });
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                log(StringTable.GetString727() + ex.Message);
            }

            return issues;
        }

        // 5. Services: registered path missing
        private static List<RegistryIssue> ScanServices(Action<string> log)
        {
            var issues = new List<RegistryIssue>();
            // Two service roots under LocalMachine are walked; an exception while reading one root
            // is logged with that root's name and the other root is still scanned.
            foreach (var root in new[] { StringTable.GetString728(), StringTable.GetString729() })
            {
                try
                {
                    using var svcRoot = Registry.LocalMachine.OpenSubKey(root);
                    if (svcRoot == null) continue;

                    foreach (var svcName in svcRoot.GetSubKeyNames())
                    {
                        try
                        {
                            using var key = svcRoot.OpenSubKey(svcName);
                            if (key == null) continue;
                            var imagePath = key.GetValue(StringTable.GetString730()) as string;
                            if (string.IsNullOrEmpty(imagePath)) continue;

                            // Double quotes, backslashes and spaces are removed from both ends
                            // only; e.g. a quoted C:\svc\a.exe loses its surrounding quotes, while
                            // text inside is kept as is.
                            imagePath = imagePath.Trim('"', '\\', ' ');
                            if (imagePath.Length < 4) continue;

                            if (!Directory.Exists(imagePath))
                            {
                                // KeyPath is the table prefix, the root, the separator and the
                                // service name, and the probe opens that full service key for
                                // writing.
                                var fullKeyPath = StringTable.GetString731() + root + StringTable.GetString718() + svcName;
                                if (!HasSubKeyWithWriteAccess(fullKeyPath)) continue;
                                // Falls back to the service's key name when the description value
                                // is absent or not a string.
                                var description = key.GetValue(StringTable.GetString732()) as string ?? svcName;
                                // This category is cleaned by deleting the whole subkey tree at
                                // KeyPath whatever ValueName holds, which removes the service's
                                // entire key.
                                issues.Add(new RegistryIssue
                                {
                                    Category = StringTable.GetString733(),
                                    KeyPath = fullKeyPath,
                                    ValueName = StringTable.GetString730(),
                                    Description = StringTable.GetString734() + description + StringTable.GetString735() + imagePath
                                });
                            }
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    log(StringTable.GetString736() + root + StringTable.LookupString218() + ex.Message);
                }
            }

            return issues;
        }

        // 6. Values naming files (relative to the Windows folder) that no longer exist
        private static List<RegistryIssue> ScanWindowsFiles(Action<string> log)
        {
            var issues = new List<RegistryIssue>();
            try
            {
                // Relative value data is resolved against a fixed folder under the Windows
                // directory; e.g. data foo.dll becomes that folder joined with foo.dll, while a
                // rooted path such as C:\x\foo.dll is used unchanged.
                string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringTable.GetString737());
                using var key = Registry.LocalMachine.OpenSubKey(StringTable.GetString738());
                if (key == null) return issues;

                // Unlike ScanUninstaller, the value data, not the value name, holds the file path
                // here.
                foreach (var valueName in key.GetValueNames())
                {
                    try
                    {
                        var value = key.GetValue(valueName) as string;
                        if (string.IsNullOrEmpty(value)) continue;

                        string filePath;
                        if (Path.IsPathRooted(value))
                            filePath = value;
                        else
                            filePath = Path.Combine(baseDir, value);

                        if (!File.Exists(filePath))
                        {
                            // The same key is probed once per missing file, and a failed probe
                            // skips only that value.
                            if (!HasSubKeyWithWriteAccess(Registry.LocalMachine, StringTable.GetString738())) continue;
                            // ValueName carries the actual value name, so for names other than the
                            // whole-key marker cleaning deletes just this value from KeyPath.
                            issues.Add(new RegistryIssue
                            {
                                Category = StringTable.GetString739(),
                                KeyPath = StringTable.GetString740(),
                                ValueName = valueName,
                                Description = StringTable.GetString741() + filePath
                            });
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                log(StringTable.GetString742() + ex.Message);
            }

            return issues;
        }

        // 7. Startup entries: registered executable no longer exists
        private static List<RegistryIssue> ScanStartupRun(Action<string> log)
        {
            var issues = new List<RegistryIssue>();
            // Four hive and subkey pairs, two subkey paths under each of LocalMachine and
            // CurrentUser; rootName comes from the same table entries that GetRootKey compares
            // against when CleanIssues resolves KeyPath.
            foreach (var entry in new[]
                     {
                         (root: Registry.LocalMachine, rootName: StringTable.LookupString364(), subKey: StringTable.LookupString148()),
                         (root: Registry.LocalMachine, rootName: StringTable.LookupString364(), subKey: StringTable.GetString743()),
                         (root: Registry.CurrentUser, rootName: StringTable.LookupString339(), subKey: StringTable.LookupString148()),
                         (root: Registry.CurrentUser, rootName: StringTable.LookupString339(), subKey: StringTable.GetString743())
                     })
            {
                try
                {
                    using var hive = entry.root.OpenSubKey(entry.subKey);
                    if (hive == null) continue;

                    foreach (var appName in hive.GetValueNames())
                    {
                        try
                        {
                            var path = hive.GetValue(appName) as string;
                            if (string.IsNullOrEmpty(path)) continue;
                            // Bare program names come back null and are skipped, so only entries
                            // whose path has a directory part are checked.
                            var exePath = ExtractExecutablePath(path);
                            if (string.IsNullOrEmpty(exePath)) continue;

                            if (!File.Exists(exePath))
                            {
                                // The probe reopens the same subkey writable through the
                                // RegistryKey itself, once for each missing entry.
                                if (!HasSubKeyWithWriteAccess(entry.root, entry.subKey)) continue;
                                issues.Add(new RegistryIssue
                                {
                                    Category = StringTable.GetString744(),
                                    KeyPath = entry.rootName + StringTable.GetString718() + entry.subKey,
                                    ValueName = appName,
                                    Description = StringTable.GetString745() + exePath
                                });
                            }
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one pair is logged with its root and subkey, and the next pair
                    // is still scanned.
                    log($"{StringTable.GetString736()}{entry.rootName}{StringTable.GetString718()}{entry.subKey}{StringTable.LookupString218()}{ex.Message}");
                }
            }

            return issues;
        }

        // 8. Start Menu shortcuts whose target no longer exists
        private static List<RegistryIssue> ScanBrokenShortcuts(Action<string> log)
        {
            var issues = new List<RegistryIssue>();

            string commonStartup = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);
            string userStartup = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
            var startupFolders = new List<string>();
            // Each Start Menu root is used only when its path is non-empty and exists, so a
            // missing folder is skipped without an error.
            if (!string.IsNullOrEmpty(commonStartup) && Directory.Exists(commonStartup)) startupFolders.Add(commonStartup);
            if (!string.IsNullOrEmpty(userStartup) && Directory.Exists(userStartup)) startupFolders.Add(userStartup);

            foreach (var folder in startupFolders)
            {
                try
                {
                    // The search is recursive; an exception such as an unreadable subfolder ends
                    // the search of that whole root folder, is logged, and the next root is still
                    // searched.
                    foreach (var lnk in Directory.GetFiles(folder, StringTable.GetString746(), SearchOption.AllDirectories))
                    {
                        try
                        {
                            var target = GetShortcutTarget(lnk);
                            // Shortcuts whose target cannot be read, or that have no target path,
                            // are skipped.
                            if (string.IsNullOrEmpty(target)) continue;
                            // A target counts as present when it is either a file or a folder.
                            if (!File.Exists(target) && !Directory.Exists(target))
                            {
                                if (!HasFileWriteAccess(lnk)) continue;
                                // KeyPath holds the shortcut's file path, and CleanIssues
                                // recognises this category and deletes that file instead of
                                // touching the registry.
                                issues.Add(new RegistryIssue
                                {
                                    Category = StringTable.GetString747(),
                                    KeyPath = lnk,
                                    ValueName = StringTable.LookupString8(),
                                    Description = StringTable.GetString748() + target
                                });
                            }
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    log(StringTable.StringAt749() + folder + StringTable.LookupString218() + ex.Message);
                }
            }

            return issues;
        }

        // ---------- Registry permission helpers ----------

        private static bool HasSubKeyWithWriteAccess(RegistryKey root, string subKeyPath)
        {
            try
            {
                // Opening with writable true requires write permission; a denial throws and
                // becomes false, a missing key gives null and also false, and the key is disposed
                // at once.
                using var key = root.OpenSubKey(subKeyPath, writable: true);
                return key != null;
            }
            catch { return false; }
        }

        private static bool HasSubKeyWithWriteAccess(string fullSubKeyPath)
        {
            // Splits at the first backslash and maps the head to a hive; an unknown hive name
            // returns false without opening anything.
            var parts = SplitFullPath(fullSubKeyPath);
            var root = GetRootKey(parts.root);
            if (root == null) return false;
            return HasSubKeyWithWriteAccess(root, parts.subKey);
        }

        // true when the access rules of the file's folder can be read
        private static bool HasFileWriteAccess(string filePath)
        {
            try
            {
                var directory = Path.GetDirectoryName(filePath);
                // Path.GetDirectoryName gives null for a root path such as C:\, which returns
                // false.
                if (directory == null) return false;
                // The instance is discarded; its constructor throws when the folder's rules cannot
                // be read, and that exception is the only test made.
                new DirectorySecurity(directory, AccessControlSections.Access);
                return true;
            }
            catch { return false; }
        }

        // ---------- Value helpers ----------

        public static string ExtractExecutablePath(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            var path = Environment.ExpandEnvironmentVariables(value.Trim());
            // When the text begins with the table prefix, the next double quote from index 1 ends
            // the path; e.g. a quote at index 12 returns characters 1 through 11. A quote at index
            // 1 or no second quote falls through to the unquoted handling.
            if (path.StartsWith(StringTable.GetString618()))
            {
                int endQuote = path.IndexOf('"', 1);
                if (endQuote > 1) return path.Substring(1, endQuote - 1);
            }
            if (File.Exists(path)) return path;
            // Unquoted, as Windows reads a command line: the first prefix ending before a space that is a file.
            for (int space = path.IndexOf(' '); space > 0; space = path.IndexOf(' ', space + 1))
            {
                // Example: C:\Program Files\App\app.exe -min tries C:\Program, then C:\Program
                // Files\App\app.exe, and returns the latter if that file exists.
                var candidate = path.Substring(0, space);
                if (File.Exists(candidate)) return candidate;
            }
            // No existing prefix was found: when the text contains the table string, the part
            // before the first space is taken as the program, otherwise the whole text is.
            var program = path.Contains(StringTable.LookupString299()) ? path.Substring(0, path.IndexOf(' ')) : path;
            // A bare name (ctfmon.exe, rundll32.exe) is found on the search path and cannot be checked here.
            return string.IsNullOrEmpty(Path.GetDirectoryName(program)) ? null : program;
        }

        // ---------- Shortcut target (.lnk support via ComObject, no extra deps) ----------

        public static string GetShortcutTarget(string lnkPath)
        {
            // Both references live outside the try so the finally block can release whichever was
            // created, on the early null returns and on exceptions as well.
            object shell = null;
            object sc = null;
            try
            {
                // The COM class is looked up late-bound by ProgID, and a null type, meaning the
                // class is not registered, gives null.
                var t = Type.GetTypeFromProgID(StringTable.StringAt750());
                if (t == null) return null;
                shell = Activator.CreateInstance(t);
                // The named method is called on the shell object with the shortcut path; its
                // result's property is read next and returned only when it is a string.
                sc = t.InvokeMember(StringTable.StringAt751(),
                    BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                if (sc == null) return null;
                return sc.GetType().InvokeMember(StringTable.StringAt752(),
                    BindingFlags.GetProperty, null, sc, null) as string;
            }
            catch
            {
                // Any COM or reflection failure, including an unreadable shortcut file, yields
                // null, and the scanner then skips that shortcut.
                return null;
            }
            finally
            {
                // The shortcut object is released before the shell; every call creates and
                // releases a fresh shell instance, one per shortcut scanned.
                if (sc != null) Marshal.FinalReleaseComObject(sc);
                if (shell != null) Marshal.FinalReleaseComObject(shell);
            }
        }

        // ---------- Cleanup (delete selected issues) ----------

        public static (int cleaned, int failed) CleanIssues(List<RegistryIssue> issues, Action<string> log)
        {
            int cleaned = 0, failed = 0;

            // issues must not be null, since foreach would throw; each item is handled on its own,
            // so one failure does not stop the rest.
            foreach (var issue in issues)
            {
                try
                {
                    bool ok = false;
                    string category = issue.Category;
                    // Categories are matched by exact string equality with the table entries the
                    // scanners set, so an issue with any other Category falls to the generic
                    // branch.
                    if (category == StringTable.GetString747()) // shortcut issues: delete the shortcut file itself
                    {
                        // A shortcut that is already gone leaves ok false and counts as failed,
                        // not cleaned.
                        if (File.Exists(issue.KeyPath))
                        {
                            File.Delete(issue.KeyPath);
                            ok = true;
                            log(StringTable.StringAt753() + issue.KeyPath);
                        }
                    }
                    else if (category == StringTable.GetString705()) // Uninstaller
                    {
                        ok = DeleteRegistryValue(issue.KeyPath, issue.ValueName);
                        if (ok) log(StringTable.StringAt754() + issue.ValueName + StringTable.StringAt755() + issue.KeyPath);
                    }
                    else if (category == StringTable.GetString733()) // Services or similar key-only issues
                    {
                        // Deletes the whole key tree and ignores ValueName.
                        ok = DeleteRegistrySubKeyTree(issue.KeyPath);
                        if (ok) log(StringTable.StringAt756() + issue.KeyPath);
                    }
                    else
                    {
                        // A real value name deletes only that value; an empty name or the
                        // whole-key marker set by ScanSharedDLL, ScanFileExtensions and
                        // ScanActiveSetup deletes the entire subkey tree at KeyPath.
                        if (!string.IsNullOrEmpty(issue.ValueName) && issue.ValueName != StringTable.GetString711())
                        {
                            ok = DeleteRegistryValue(issue.KeyPath, issue.ValueName);
                            if (ok) log(StringTable.StringAt754() + issue.ValueName + StringTable.StringAt755() + issue.KeyPath);
                        }
                        else
                        {
                            ok = DeleteRegistrySubKeyTree(issue.KeyPath);
                            if (ok) log(StringTable.StringAt756() + issue.KeyPath);
                        }
                    }

                    // Example: three issues where one shortcut was already deleted and two values
                    // are removed return (2, 1).
                    if (ok) cleaned++;
                    else
                    {
                        log(StringTable.StringAt757() + issue.Category + StringTable.StringAt758() + issue.KeyPath + StringTable.StringAt759());
                        failed++;
                    }
                }
                catch (Exception ex)
                {
                    log(StringTable.StringAt760() + issue.Category + StringTable.StringAt758() + issue.KeyPath + StringTable.LookupString218() + ex.Message);
                    failed++;
                }
            }

            log(StringTable.StringAt761() + cleaned + StringTable.StringAt762() + failed);
            return (cleaned, failed);
        }

        public static bool DeleteRegistryValue(string fullKeyPath, string valueName)
        {
            try
            {
                var parts = SplitFullPath(fullKeyPath);
                var root = GetRootKey(parts.root);
                if (root == null) return false;

                // Returns false when the hive name is unknown or the key cannot be opened for
                // writing.
                using var key = root.OpenSubKey(parts.subKey, writable: true);
                if (key == null) return false;
                // A value that is already missing is not an error, so cleaning the same issue
                // twice still returns true.
                key.DeleteValue(valueName, throwOnMissingValue: false);
                return true;
            }
            catch { return false; }
        }

        public static bool DeleteRegistrySubKeyTree(string fullKeyPath)
        {
            try
            {
                var parts = SplitFullPath(fullKeyPath);
                var root = GetRootKey(parts.root);
                if (root == null) return false;
                // Removes the subkey and everything beneath it; an already missing subkey still
                // returns true, while permission errors throw and become false.
                root.DeleteSubKeyTree(parts.subKey, throwOnMissingSubKey: false);
                return true;
            }
            catch { return false; }
        }

        public static RegistryKey GetRootKey(string name)
        {
            // Comparison uses the upper-cased name, and each hive accepts two table names; any
            // other name returns null, which the methods here treat as failure. A null name
            // throws.
            var upper = name.ToUpperInvariant();
            if (upper == StringTable.LookupString364() || upper == StringTable.StringAt763())
                return Registry.LocalMachine;
            if (upper == StringTable.LookupString339() || upper == StringTable.StringAt764())
                return Registry.CurrentUser;
            if (upper == StringTable.StringAt765() || upper == StringTable.StringAt766())
                return Registry.ClassesRoot;
            return null;
        }

        private static (string root, string subKey) SplitFullPath(string fullPath)
        {
            // Splits at the first backslash only; e.g. A\B\C gives root A and subKey B\C. Text
            // with no backslash becomes the root, paired with a table string as subKey.
            var sep = fullPath.IndexOf('\\');
            if (sep < 0) return (fullPath, StringTable.LookupString8());
            return (fullPath.Substring(0, sep), fullPath.Substring(sep + 1));
        }
    }
}
