/*
 * Reads the Windows Fonts registry key for all users and for the current user, resolves each value
 * to a file, and fills a FontInfo from that file's own headers: the OpenType name table, a
 * collection header, or the resource table of an NE .fon. Install, Uninstall and RemoveOrphans
 * change the same key in the hive chosen by FontScope after RegistryBackup has exported it.
 * Install and Uninstall then notify running windows. FontInfo carries the registry value name that
 * DeleteEntry removes and the protection flag that Uninstall checks before removing anything.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace NorraTia.Services;

public sealed class FontInfo
{
    public string FamilyName { get; set; }
    public string StyleName { get; set; }
    public string FullName { get; set; }
    public string Version { get; set; }
    public string Copyright { get; set; }
    public string Foundry { get; set; }
    /// <summary>
    /// The value name under the Fonts key, which DeleteEntry removes; RegistryData is the raw
    /// value, either a bare file name or a full path.
    /// </summary>
    public string RegistryName { get; set; }
    public string RegistryData { get; set; }
    public string FilePath { get; set; }
    public FontScope Scope { get; set; }
    public long FileSize { get; set; }
    public bool FileExists { get; set; }
    public string Format { get; set; }
    /// <summary>
    /// Faces in a collection or font resources in a .fon; 1 for a single font.
    /// </summary>
    public int FaceCount { get; set; }
    /// <summary>
    /// Set only for all-users fonts whose family starts with Segoe UI or is one of
    /// InterfaceFamilies; Uninstall keeps these.
    /// </summary>
    public bool IsProtected { get; set; }
    /// <summary>
    /// True when the existing all-users file is owned by the TrustedInstaller account.
    /// </summary>
    public bool IsWindowsSupplied { get; set; }

    public string FileName => string.IsNullOrEmpty(FilePath) ? Strings.FontNoFile : Path.GetFileName(FilePath);
    public string ScopeText => Scope == FontScope.User ? Strings.FontScopeUser : Strings.FontScopeMachine;
    public bool IsOrphaned => !FileExists;

    public string Status
    {
        get
        {
            // A missing file reports as orphaned even when the font is also protected.
            if (IsOrphaned) return Strings.FontStatusOrphaned;
            if (IsProtected) return Strings.FontStatusProtected;
            return Strings.FontStatusWorking;
        }
    }

    /// <summary>
    /// Family Arial with style Bold gives "Arial — Bold"; an empty or Regular style gives just
    /// "Arial".
    /// </summary>
    public string DisplayName =>
        string.IsNullOrEmpty(StyleName) || StyleName.Equals("Regular", StringComparison.OrdinalIgnoreCase)
            ? FamilyName
            : FamilyName + " — " + StyleName;
}

/// <summary>
/// System means HKEY_LOCAL_MACHINE and the Windows Fonts folder; User means HKEY_CURRENT_USER and
/// the per-user folder.
/// </summary>
public enum FontScope { System, User }

/// <summary>
/// Lists the fonts registered with Windows, reads font files, and installs and removes fonts
/// (the Fonts registry key is exported before every change).
/// </summary>
public static class FontService
{
    public sealed class InstallResult
    {
        public int Installed { get; set; }
        public int AlreadyPresent { get; set; }
        public int Failed { get; set; }
    }

    public sealed class UninstallResult
    {
        public int Removed { get; set; }
        /// <summary>
        /// Fonts whose file could not be deleted now and was scheduled for deletion at restart;
        /// their registry entry is already gone.
        /// </summary>
        public int PendingRestart { get; set; }
        public int Failed { get; set; }
        /// <summary>
        /// Whatever RegistryBackup.ExportKeys returned for the export made before the changes.
        /// </summary>
        public string BackupFolder { get; set; } = "";
    }

    private const string FontsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";

    /// <summary>
    /// File-dialog filter made of description and pattern pairs separated by |.
    /// </summary>
    public const string InstallableFilter =
        "Font files (*.ttf;*.otf;*.ttc;*.otc;*.fon)|*.ttf;*.otf;*.ttc;*.otc;*.fon|All files (*.*)|*.*";

    // The faces the Windows interface draws with: removing them leaves dialogs, menus and icons in a substitute face.
    private static readonly string[] InterfaceFamilies =
        { "Segoe MDL2 Assets", "Segoe Fluent Icons", "Marlett", "Tahoma", "Microsoft Sans Serif", "MS Sans Serif" };

    // Files that came with Windows are owned by TrustedInstaller; fonts installed later are not.
    private static readonly SecurityIdentifier TrustedInstaller =
        new SecurityIdentifier("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");

    /// <summary>
    /// Hive name passed to RegistryHelper.Root and RegistryHelper.FullPath.
    /// </summary>
    private static string Hive(FontScope scope) => scope == FontScope.System ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER";

    /// <summary>
    /// The all-users folder is under WINDIR, with C:\Windows used when the variable is missing; the
    /// per-user folder is under Local AppData.
    /// </summary>
    public static string FolderFor(FontScope scope) => scope == FontScope.System
        ? Path.Combine(Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows", "Fonts")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");

    /// <summary>Every font registered for all users and for this user, with what its file says about it.</summary>
    public static List<FontInfo> GetAll()
    {
        var fonts = new List<FontInfo>();
        foreach (FontScope scope in new[] { FontScope.System, FontScope.User })
        {
            // A failure while reading one scope drops the rest of that scope's fonts but not the
            // other scope's.
            try
            {
                using RegistryKey? key = RegistryHelper.Root(Hive(scope)).OpenSubKey(FontsKey, false);
                if (key == null) continue;
                foreach (string name in key.GetValueNames())
                {
                    // A missing or null value ends up as an empty string and so as an empty path.
                    string data = Convert.ToString(key.GetValue(name)) ?? "";
                    // A bare file name is taken as relative to the all-users Fonts folder, even in
                    // the user scope; Install writes per-user entries as full paths, so those take
                    // the rooted branch.
                    string path = data.Length == 0 ? "" : Path.IsPathRooted(data) ? data : Path.Combine(FolderFor(FontScope.System), data);
                    // An empty path makes FileInfo throw inside Inspect, which catches it and
                    // leaves FileExists false, so such an entry is an orphan.
                    FontInfo font = Inspect(path);
                    font.RegistryName = name;
                    font.RegistryData = data;
                    font.Scope = scope;
                    // "Arial Bold (TrueType)" → "Arial Bold" when the file says nothing (missing, raster, unreadable).
                    if (string.IsNullOrWhiteSpace(font.FamilyName))
                        font.FamilyName = Regex.Replace(name, @"\s*\([^)]*\)\s*$", "");
                    // Ownership is checked only for existing all-users files; per-user fonts are
                    // never marked Windows-supplied.
                    font.IsWindowsSupplied = scope == FontScope.System && font.FileExists && IsOwnedByTrustedInstaller(path);
                    // Matching uses the family from the file, or the registry name with its suffix
                    // stripped; "Segoe UI Semibold" starts with Segoe UI and is protected.
                    font.IsProtected = scope == FontScope.System &&
                                       (font.FamilyName.StartsWith("Segoe UI", StringComparison.OrdinalIgnoreCase) ||
                                        InterfaceFamilies.Contains(font.FamilyName, StringComparer.OrdinalIgnoreCase));
                    fonts.Add(font);
                }
            }
            catch { }
        }
        // Sorted by family ignoring case in the current culture, then by style with the default
        // string comparer.
        return fonts.OrderBy(f => f.FamilyName, StringComparer.CurrentCultureIgnoreCase).ThenBy(f => f.StyleName).ToList();
    }

    /// <summary>
    /// Reads only the owner section of the file's security descriptor; any failure, such as access
    /// being denied, counts as not owned.
    /// </summary>
    private static bool IsOwnedByTrustedInstaller(string path)
    {
        try { return TrustedInstaller.Equals(new FileSecurity(path, AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier))); }
        catch { return false; }
    }

    /// <summary>
    /// Reads a font file: the names from its OpenType 'name' table (first face of a collection), the face count of a
    /// collection, or the face name of a raster .fon. An unreadable file comes back with an empty FamilyName.
    /// </summary>
    public static FontInfo Inspect(string path)
    {
        // All strings start empty and FaceCount starts at 1, so a missing or partly read file
        // still gives a usable object.
        var font = new FontInfo
        {
            FamilyName = "", StyleName = "", FullName = "", Version = "", Copyright = "", Foundry = "",
            RegistryName = "", RegistryData = "", FilePath = path, Format = "", FaceCount = 1
        };
        try
        {
            var file = new FileInfo(path);
            font.FileExists = file.Exists;
            // A missing file returns here with FileExists false and no format.
            if (!file.Exists) return font;
            font.FileSize = file.Length;

            using FileStream stream = file.OpenRead();
            using var reader = new BinaryReader(stream);
            // The first four bytes, read big-endian, identify the container.
            uint tag = U32(reader);
            long start = 0;
            if (tag == 0x74746366) // 'ttcf'
            {
                U32(reader); // version
                // The collection header continues with the face count and then the offset of the
                // first face's table directory; only that first face is read.
                font.FaceCount = (int)U32(reader);
                start = U32(reader);
                // start becomes the base of the table directory read below; it stays 0 for a
                // single font.
                stream.Position = start;
                tag = U32(reader);
                // The first face's own tag decides between the two collection formats, using the
                // same value that marks OpenType elsewhere in this method.
                font.Format = tag == 0x4F54544F ? "OpenType Collection" : "TrueType Collection";
            }
            else if (tag >> 16 == 0x4D5A) // 'MZ': a raster or vector .fon
            {
                // The format is set before ReadFon, so a .fon without a usable NE header still
                // reports Bitmap, with an empty family.
                font.Format = "Bitmap";
                ReadFon(stream, reader, font);
                return font;
            }
            else font.Format = tag == 0x4F54544F ? "OpenType" : "TrueType";

            // Only these three tags continue; any other tag keeps the format set above, but no
            // names are read, so FamilyName stays empty.
            if (tag != 0x00010000 && tag != 0x4F54544F && tag != 0x74727565) return font; // not an sfnt

            // The table count follows the four-byte tag; each directory entry is 16 bytes,
            // starting 12 bytes after start.
            int tables = U16(reader);
            for (int i = 0; i < tables; i++)
            {
                stream.Position = start + 12 + i * 16;
                uint tableTag = U32(reader);
                U32(reader); // checksum
                uint offset = U32(reader);
                if (tableTag == 0x6E616D65) // 'name'
                {
                    ReadNames(stream, reader, offset, font);
                    break;
                }
            }
        }
        catch
        {
            // An empty family is how callers learn the file was unreadable: GetAll then falls back
            // to the registry name, and Install rejects the file.
            font.FamilyName = "";
        }
        return font;
    }

    /// <summary>
    /// For each name ID keeps the best-scored non-empty record, then copies the IDs this code uses
    /// into the font.
    /// </summary>
    private static void ReadNames(Stream stream, BinaryReader reader, long table, FontInfo font)
    {
        stream.Position = table;
        U16(reader); // format
        int count = U16(reader);
        // The string storage offset is relative to the table start; records follow a six-byte
        // header and are twelve bytes each.
        long strings = table + U16(reader);
        var best = new Dictionary<int, (int Score, string Text)>();
        for (int i = 0; i < count; i++)
        {
            stream.Position = table + 6 + i * 12;
            int platform = U16(reader), encoding = U16(reader), language = U16(reader);
            int nameId = U16(reader), length = U16(reader), offset = U16(reader);
            // Windows English first, then any Windows or Unicode name, then Mac Roman.
            int score = platform == 3 && encoding is 0 or 1 or 10 ? (language == 0x409 ? 3 : 2)
                : platform == 0 ? 1
                : platform == 1 && encoding == 0 ? 0 : -1;
            // A record replaces the stored one only with a strictly higher score: a Mac Roman
            // family (0) gives way to a Windows 0x409 one (3), and a later Windows record in
            // another language (2) is ignored.
            if (score < 0 || (best.TryGetValue(nameId, out var have) && have.Score >= score)) continue;
            stream.Position = strings + offset;
            byte[] bytes = reader.ReadBytes(length);
            // Mac strings are single-byte and decoded as Latin-1, Windows and Unicode strings as
            // UTF-16 big-endian; trimming removes padding NULs and spaces.
            string text = (platform == 1 ? Encoding.Latin1.GetString(bytes) : Encoding.BigEndianUnicode.GetString(bytes)).Trim('\0', ' ');
            // Empty strings are not stored, so a blank high-scored record does not hide a
            // lower-scored one that has text.
            if (text.Length > 0) best[nameId] = (score, text);
        }

        string Name(int id) => best.TryGetValue(id, out var n) ? n.Text : "";
        // The typographic family and style (16, 17) are the ones WPF groups faces by; 1 and 2 otherwise.
        font.FamilyName = Name(16).Length > 0 ? Name(16) : Name(1);
        font.StyleName = Name(17).Length > 0 ? Name(17) : Name(2);
        font.FullName = Name(4);
        // "Version 2.013" becomes "2.013", ignoring case.
        font.Version = Regex.Replace(Name(5), @"^Version\s*", "", RegexOptions.IgnoreCase);
        font.Copyright = Name(0);
        font.Foundry = Name(8);
    }

    /// <summary>The face name and copyright of the first font resource in a 16-bit (NE) .fon file.</summary>
    private static void ReadFon(Stream stream, BinaryReader reader, FontInfo font)
    {
        // The dword at 0x3C is taken as the offset of the NE header; BinaryReader reads it
        // little-endian, unlike the big-endian sfnt helpers.
        stream.Position = 0x3C;
        long ne = reader.ReadUInt32();
        stream.Position = ne;
        // Any other signature at that offset returns with FamilyName still empty.
        if (reader.ReadUInt16() != 0x454E) return; // 'NE'
        stream.Position = ne + 0x24;
        // The resource table offset is relative to the NE header; the table's first word is the
        // shift that turns resource offsets into file offsets.
        long resources = ne + reader.ReadUInt16();
        stream.Position = resources;
        int shift = reader.ReadUInt16();
        // Walks resource type blocks until a zero type ID; each block holds the type, a count and
        // four skipped bytes, followed by count twelve-byte entries.
        for (int type = reader.ReadUInt16(); type != 0; type = reader.ReadUInt16())
        {
            int count = reader.ReadUInt16();
            reader.ReadUInt32();
            if (type != 0x8008) // RT_FONT
            {
                // Skips over the entries of a type that is not a font.
                stream.Position += count * 12;
                continue;
            }
            // FaceCount becomes the number of font resources.
            font.FaceCount = count;
            // The first entry's offset is shifted by the table's shift: offset 0x20 with shift 4
            // gives file position 0x200.
            long fnt = (long)reader.ReadUInt16() << shift;
            stream.Position = fnt + 6;
            font.Copyright = Encoding.Latin1.GetString(reader.ReadBytes(60)).Trim('\0', ' ');
            stream.Position = fnt + 0x69;
            // The dword at 0x69 is read as the face name's offset from the start of the resource.
            stream.Position = fnt + reader.ReadUInt32();
            var face = new StringBuilder();
            // The face name is read byte by byte up to a NUL, capped at 64 characters.
            for (byte b = reader.ReadByte(); b != 0 && face.Length < 64; b = reader.ReadByte()) face.Append((char)b);
            font.FamilyName = face.ToString();
            return;
        }
    }

    /// <summary>
    /// Big-endian readers for sfnt data; if the file ends early, ReadBytes returns fewer bytes and
    /// the read throws, which Inspect's catch turns into an empty family.
    /// </summary>
    private static uint U32(BinaryReader reader) => BinaryPrimitives.ReadUInt32BigEndian(reader.ReadBytes(4));
    private static int U16(BinaryReader reader) => BinaryPrimitives.ReadUInt16BigEndian(reader.ReadBytes(2));

    /// <summary>Copies the fonts into the scope's Fonts folder, registers them and tells running programs.</summary>
    public static InstallResult Install(string[] paths, FontScope scope, Action<string> log)
    {
        var result = new InstallResult();
        // The key is exported once before any font is processed; the returned folder is not kept.
        RegistryBackup.ExportKeys(new[] { RegistryHelper.FullPath(Hive(scope), FontsKey) }, log);
        string folder = FolderFor(scope);

        foreach (string path in paths)
        {
            try
            {
                // An empty family covers unreadable, unrecognized and non-font files alike.
                FontInfo font = Inspect(path);
                if (string.IsNullOrWhiteSpace(font.FamilyName))
                {
                    log("Not a font file Windows can use: " + path);
                    result.Failed++;
                    continue;
                }

                // A full name of "Arial Bold" in a TrueType file gives the value name "Arial Bold
                // (TrueType)"; bitmap fonts get no suffix.
                string suffix = font.Format == "Bitmap" ? "" : font.Format.StartsWith("OpenType") ? " (OpenType)" : " (TrueType)";
                string valueName = (font.FullName.Length > 0 ? font.FullName : font.DisplayName) + suffix;
                using RegistryKey key = RegistryHelper.Root(Hive(scope)).CreateSubKey(FontsKey)
                                        ?? throw new InvalidOperationException("Could not open the Fonts key.");
                // An existing value with this name counts as already present, even if it points to
                // another file.
                if (key.GetValue(valueName) != null)
                {
                    log(valueName + " is already installed.");
                    result.AlreadyPresent++;
                    continue;
                }

                // Like Windows, a different file of the same name gets _1, _2… rather than replacing it.
                string target = Path.Combine(folder, Path.GetFileName(path));
                // The loop stops when target is free or is the source itself; otherwise foo.ttf
                // becomes foo_1.ttf, then foo_2.ttf if that also exists.
                for (int n = 1; File.Exists(target) && !string.Equals(Path.GetFullPath(target), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase); n++)
                    target = Path.Combine(folder, Path.GetFileNameWithoutExtension(path) + "_" + n + Path.GetExtension(path));
                Directory.CreateDirectory(folder);
                // The copy is skipped only when target is the source file itself.
                if (!File.Exists(target)) File.Copy(path, target);

                // All-users fonts are registered by file name, per-user fonts by full path (as Windows does).
                key.SetValue(valueName, scope == FontScope.System ? Path.GetFileName(target) : target, RegistryValueKind.String);
                // Loads the font into the running session without a restart; the return value is
                // not checked.
                AddFontResource(target);
                log("Installed " + valueName + " → " + target);
                result.Installed++;
            }
            catch (Exception ex)
            {
                // One font's failure is logged and counted without stopping the rest.
                log("Could not install " + Path.GetFileName(path) + ": " + ex.Message);
                result.Failed++;
            }
        }

        // Running programs are notified only when something was installed.
        if (result.Installed > 0) BroadcastFontChange();
        return result;
    }

    /// <summary>Removes the fonts' registry entries and deletes their files; a file in use goes at the next restart.</summary>
    public static UninstallResult Uninstall(List<FontInfo> fonts, Action<string> log)
    {
        // The backup runs before any change.
        var result = new UninstallResult { BackupFolder = Backup(fonts, log) };
        foreach (FontInfo font in fonts)
        {
            // Protected fonts are logged and skipped and count in none of the totals.
            if (font.IsProtected)
            {
                log("Kept " + font.DisplayName + ": needed by Windows.");
                continue;
            }
            try
            {
                // Unloading the font releases the session's own hold on the file before the entry
                // and the file are removed.
                if (font.FileExists) RemoveFontResource(font.FilePath);
                DeleteEntry(font);
                // An orphan, or a file already gone, counts as removed once its entry is deleted.
                if (!File.Exists(font.FilePath))
                {
                    log("Removed " + font.DisplayName);
                    result.Removed++;
                    continue;
                }
                try
                {
                    File.Delete(font.FilePath);
                    log("Removed " + font.DisplayName + " (" + font.FilePath + ")");
                    result.Removed++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A null target with the delay flag schedules the file for deletion at
                    // restart; if scheduling also fails, the original exception goes to the outer
                    // catch and counts as failed.
                    if (!MoveFileEx(font.FilePath, null, MoveFileDelayUntilReboot)) throw;
                    log(font.DisplayName + ": the file is in use and will be deleted at the next restart.");
                    result.PendingRestart++;
                }
            }
            catch (Exception ex)
            {
                log("Could not remove " + font.DisplayName + ": " + ex.Message);
                result.Failed++;
            }
        }
        // Broadcast even when nothing was removed.
        BroadcastFontChange();
        return result;
    }

    /// <summary>Removes registry entries whose file is gone; deletes no files.</summary>
    public static UninstallResult RemoveOrphans(List<FontInfo> fonts, Action<string> log)
    {
        var result = new UninstallResult { BackupFolder = Backup(fonts, log) };
        foreach (FontInfo font in fonts)
        {
            try
            {
                // FileExists is not checked here, so the list passed in decides which entries are
                // deleted; no font-change message is sent.
                DeleteEntry(font);
                log("Removed the entry " + font.RegistryName + " → " + font.FilePath);
                result.Removed++;
            }
            catch (Exception ex)
            {
                log("Could not remove the entry " + font.RegistryName + ": " + ex.Message);
                result.Failed++;
            }
        }
        return result;
    }

    /// <summary>
    /// Distinct leaves one path per scope, so each Fonts key is exported once however many fonts
    /// are given.
    /// </summary>
    private static string Backup(List<FontInfo> fonts, Action<string> log) =>
        RegistryBackup.ExportKeys(fonts.Select(f => RegistryHelper.FullPath(Hive(f.Scope), FontsKey)).Distinct().ToArray(), log);

    private static void DeleteEntry(FontInfo font)
    {
        using RegistryKey key = RegistryHelper.Root(Hive(font.Scope)).OpenSubKey(FontsKey, true)
                                ?? throw new InvalidOperationException("Could not open the Fonts key.");
        // With throwOnMissingValue false, a value that is already gone is not an error.
        key.DeleteValue(font.RegistryName, false);
    }

    private static void BroadcastFontChange()
    {
        // The timeout with abort-if-hung keeps a window that does not answer from blocking the
        // call; failures are ignored.
        try { SendMessageTimeout((IntPtr)0xFFFF, 0x001D, IntPtr.Zero, IntPtr.Zero, 0x0002, 1000, out _); } // HWND_BROADCAST, WM_FONTCHANGE, SMTO_ABORTIFHUNG
        catch { }
    }

    /// <summary>
    /// Flag value for MoveFileEx that delays the operation until restart.
    /// </summary>
    private const int MoveFileDelayUntilReboot = 0x4;

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, EntryPoint = "AddFontResourceW")]
    private static extern int AddFontResource(string fileName);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RemoveFontResourceW")]
    private static extern bool RemoveFontResource(string fileName);

    /// <summary>
    /// SetLastError is on, so the reason for a false return can be read with
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "MoveFileExW")]
    private static extern bool MoveFileEx(string existingFileName, string? newFileName, int flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessageTimeoutW")]
    private static extern IntPtr SendMessageTimeout(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, int flags, int timeout, out IntPtr result);
}
