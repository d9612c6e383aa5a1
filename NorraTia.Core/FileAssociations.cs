/*
 * Reads the per-user UserChoice ProgId for a fixed set of audio and media extensions and for the
 * http, https and ms-itunes protocols. Each ProgId is resolved to a readable app name through
 * HKEY_CLASSES_ROOT. SaveSnapshot writes the list as "ext|ProgId" lines under a comment header
 * that holds the generation time. LoadSnapshot and GetSnapshotDate parse that same file, so the
 * line layout and the date format must stay in step across all three. RestoreAssociations takes a
 * loaded list, deletes each UserChoice key, and for extensions re-runs cmd's assoc. It logs each
 * result and the totals. Most registry and process errors are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace NorraTia
{
    /// <summary>An extension or protocol with its current UserChoice association.</summary>
    public class AssociationInfo
    {
        public string Extension { get; set; }
        public string ProgId { get; set; }
        public string AppName { get; set; }
    }

    /// <summary>
    /// Reads, snapshots and restores the HKCU UserChoice associations for media
    /// file types and web protocols.
    /// </summary>
    public static class FileAssociations
    {
        /// <summary>
        /// The snapshot is one fixed file, so each save replaces the previous one.
        /// </summary>
        static readonly string snapshotDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorraTia", "backups");
        static readonly string SnapshotFilePath = Path.Combine(snapshotDir, "file-associations-snapshot.txt");

        /// <summary>
        /// This order sets the order of the results list and of the snapshot lines.
        /// </summary>
        static readonly string[] TrackedExtensions = new[] {
            ".mid", ".midi", ".kar",
            ".aif", ".aiff", ".aifc", ".au", ".snd", ".cda",
            ".mp3", ".mp2", ".m3a", ".mp3pro", ".abs",
            ".m4a", ".m4b", ".m4p", ".m4r", ".m4v",
            ".aac", ".adt", ".adts", ".aa3",
            ".amr", ".awb",
            ".ac3", ".a52",
            ".flac"
        };

        static readonly string[] TrackedProtocols = new[] { "http", "https", "ms-itunes" };

        /// <summary>Current Windows UserSid, empty string on failure.</summary>
        public static string GetCurrentUserSid()
        {
            // Any failure while reading the identity returns an empty string instead of throwing.
            try { return WindowsIdentity.GetCurrent().User.Value; }
            catch { return string.Empty; }
        }

        /// <summary>The current ProgId of each extension / protocol and the app name it resolves to.</summary>
        public static List<AssociationInfo> GetCurrentAssociations()
        {
            List<AssociationInfo> result = new List<AssociationInfo>();

            foreach (string ext in TrackedExtensions)
            {
                // If the key or its ProgId value is missing, progId stays null. It is then stored
                // as an empty string with an empty AppName, which later marks "no program" in the
                // snapshot.
                string keyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + ext + @"\UserChoice";
                string progId = null;
                try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(keyPath, false)) { if (k != null) progId = k.GetValue("ProgId") as string; } }
                catch { }
                result.Add(new AssociationInfo { Extension = ext, ProgId = progId ?? string.Empty, AppName = string.IsNullOrEmpty(progId) ? string.Empty : ResolveProgId(progId) });
            }
            foreach (string proto in TrackedProtocols)
            {
                string keyPath = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\" + proto + @"\UserChoice";
                string progId = null;
                try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(keyPath, false)) { if (k != null) progId = k.GetValue("ProgId") as string; } }
                catch { }
                result.Add(new AssociationInfo { Extension = proto, ProgId = progId ?? string.Empty, AppName = string.IsNullOrEmpty(progId) ? string.Empty : ResolveProgId(progId) });
            }
            return result;
        }

        /// <summary>
        /// Tries three sources in turn: the ProgId key's default value, then the executable name
        /// from shell\open\command, then the ProgId itself. For example, a command
        /// "C:\Apps\Player.exe" "%1" gives "Player", and an unquoted player.exe %1 gives "player".
        /// </summary>
        static string ResolveProgId(string progId)
        {
            if (string.IsNullOrEmpty(progId)) return string.Empty;
            try
            {
                using (RegistryKey root = Registry.ClassesRoot.OpenSubKey(progId, false))
                {
                    if (root != null)
                    {
                        string nameDefault = root.GetValue(null) as string;
                        if (!string.IsNullOrWhiteSpace(nameDefault)) return nameDefault;
                    }
                }
            }
            catch { }
            try
            {
                string cmdPath = progId + @"\shell\open\command";
                using (RegistryKey cmd = Registry.ClassesRoot.OpenSubKey(cmdPath, false))
                {
                    if (cmd != null)
                    {
                        string raw = cmd.GetValue(null) as string;
                        if (!string.IsNullOrWhiteSpace(raw))
                        {
                            string exe = raw.Trim();
                            if (exe.StartsWith("\""))
                            {
                                int close = exe.IndexOf('"', 1);
                                // Requiring close > 1 means only a non-empty quoted path is taken.
                                // An empty pair of quotes leaves exe unchanged.
                                if (close > 1) exe = exe.Substring(1, close - 1);
                            }
                            else
                            {
                                int space = exe.IndexOf(' ');
                                if (space > 0) exe = exe.Substring(0, space);
                            }
                            if (!string.IsNullOrWhiteSpace(exe)) return Path.GetFileNameWithoutExtension(exe);
                        }
                    }
                }
            }
            catch { }
            return progId;
        }

        /// <summary>
        /// Any failure is rethrown as an IOException that keeps the original as its inner
        /// exception. A null ProgId is written as nothing after the pipe, which LoadSnapshot reads
        /// back as "no program".
        /// </summary>
        public static void SaveSnapshot(List<AssociationInfo> associations)
        {
            try
            {
                Directory.CreateDirectory(snapshotDir);
                List<string> lines = new List<string>();
                lines.Add("# NorraTia file association snapshot — one associated program per line");
                // The format and culture here must match the TryParseExact call in
                // GetSnapshotDate. The invariant culture keeps the AM/PM marker parseable whatever
                // the machine's locale.
                lines.Add("# generated: " + DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture));
                lines.Add(string.Empty);
                foreach (AssociationInfo a in associations)
                    lines.Add(a.Extension + "|" + (a.ProgId ?? string.Empty));
                File.WriteAllLines(SnapshotFilePath, lines);
            }
            catch (Exception ex)
            {
                throw new IOException("Failed to save snapshot: " + ex.Message, ex);
            }
        }

        public static List<AssociationInfo> LoadSnapshot()
        {
            List<AssociationInfo> result = new List<AssociationInfo>();
            // A missing file gives an empty list, which RestoreAssociations reports as having
            // nothing to restore.
            if (!File.Exists(SnapshotFilePath)) return result;
            try
            {
                string[] lines = File.ReadAllLines(SnapshotFilePath);
                foreach (string line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                    // The split is at the first '|', and lines without one are skipped. If reading
                    // fails partway, whatever was parsed so far is returned.
                    int sep = line.IndexOf('|');
                    if (sep < 0) continue;
                    string ext = line.Substring(0, sep).Trim();
                    string prog = line.Substring(sep + 1).Trim();
                    result.Add(new AssociationInfo { Extension = ext, ProgId = prog, AppName = string.IsNullOrEmpty(prog) ? string.Empty : ResolveProgId(prog) });
                }
            }
            catch { }
            return result;
        }

        public static DateTime? GetSnapshotDate()
        {
            if (!File.Exists(SnapshotFilePath)) return null;
            try
            {
                string[] lines = File.ReadAllLines(SnapshotFilePath);
                foreach (string line in lines)
                {
                    // The first header line whose date parses wins. If none parses, the file's
                    // last write time is used instead.
                    if (line.StartsWith("# generated: "))
                    {
                        DateTime dt;
                        if (DateTime.TryParseExact(line.Substring("# generated: ".Length).Trim(), "dd/MM/yyyy hh:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
                            return dt;
                    }
                }
                return File.GetLastWriteTime(SnapshotFilePath);
            }
            catch { return null; }
        }

        public static void RestoreAssociations(List<AssociationInfo> associations, Action<string> log)
        {
            // For a null or empty list, nothing is changed and ie4uinit is not run.
            if (associations == null || associations.Count == 0)
            {
                log("No snapshot found. Nothing to restore (no file associations were changed by NorraTia).");
                return;
            }
            log("Restoring file associations from saved snapshot...");
            log("This works by clearing NorraTia's changes - Windows falls back to whatever program was last selected manually for each type (via 'Open with' or Settings).");
            log(string.Empty);
            int restoredCount = 0, failedCount = 0, noProgramCount = 0;

            foreach (AssociationInfo assoc in associations)
            {
                if (string.IsNullOrEmpty(assoc.ProgId))
                {
                    log("  " + assoc.Extension + " - no program was associated before, left alone");
                    noProgramCount++;
                    continue;
                }
                // Any entry without a leading dot, such as "http", is handled as a protocol.
                bool isProtocol = !assoc.Extension.StartsWith(".");
                bool restored = false;
                try
                {
                    string uc;
                    if (isProtocol) uc = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\" + assoc.Extension + @"\UserChoice";
                    else uc = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + assoc.Extension + @"\UserChoice";
                    // DeleteSubKey with false does not throw when the key is absent, and any other
                    // error is ignored. Processing then continues to the assoc step.
                    try { Registry.CurrentUser.DeleteSubKey(uc, false); } catch { }
                }
                catch { }
                // Protocol entries skip this step and go straight to the result logging below.
                if (!restored && !isProtocol)
                {
                    try
                    {
                        string ext = assoc.Extension.TrimStart('.');
                        // Both parts are limited to letters, digits, dot, underscore and hyphen
                        // before being joined into a cmd command line. This keeps spaces and shell
                        // symbols out of it. For example, ".mp3" becomes "/c assoc .mp3=" followed
                        // by the ProgId.
                        if (IsSafeCommandToken(ext) && IsSafeCommandToken(assoc.ProgId))
                        {
                            string output = RunProcess("cmd.exe", "/c assoc ." + ext + "=" + assoc.ProgId);
                            // RunProcess returns null on a non-zero exit code. Output containing
                            // "cannot find" also counts as not restored.
                            restored = output != null && !output.Contains("cannot find");
                        }
                    }
                    catch { }
                }
                if (restored) { log("  " + assoc.Extension + " -> " + assoc.ProgId); restoredCount++; }
                else { log("  " + assoc.Extension + " -> could not write back (needs to run as the Owner account, same as Cure)"); failedCount++; }
            }

            log(string.Empty);
            log(string.Format("Done. {0} restored, {1} could not be restored, {2} had no program associated before.", restoredCount, failedCount, noProgramCount));
            if (failedCount > 0)
            {
                log(string.Empty);
                log("Some items could not be read back. To fix them manually:");
                log("  Settings -> Apps -> Default apps -> pick a program -> 'Set default'.");
            }
            // Runs once after all entries are processed. Its result and any error are ignored.
            try { RunProcess("cmd.exe", "/c ie4uinit.exe -show"); } catch { }
        }

        static bool IsSafeCommandToken(string value)
        {
            return !string.IsNullOrEmpty(value) && Regex.IsMatch(value, @"^[A-Za-z0-9._\-]+$");
        }

        /// <summary>
        /// Returns stdout only when the process exits with code 0, and null otherwise. Stdout is
        /// read to the end before waiting, so the child is not held up by a full output pipe. If
        /// the process has not exited within 5 seconds, reading ExitCode throws and null is
        /// returned.
        /// </summary>
        static string RunProcess(string file, string arguments)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo {
                    FileName = file, Arguments = arguments, UseShellExecute = false,
                    RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
                using (Process p = Process.Start(psi))
                {
                    string stdout = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(5000);
                    return p.ExitCode == 0 ? stdout : null;
                }
            }
            catch { return null; }
        }
    }
}
