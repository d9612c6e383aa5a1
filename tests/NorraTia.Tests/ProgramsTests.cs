/*
 * Tests services that work on programs and files: deleting uninstall leftovers, matching debloat
 * app patterns against package names, reading font metadata, saving and reloading file association
 * snapshots, and ending processes. ProgramsTests works in a private temp folder for each test
 * instance. Its font tests build minimal font files byte by byte through Sfnt, Put16 and Put32, so
 * the parser is checked against offsets computed here. ProgramsEnvironmentTests shares one
 * ProgramsDataHome fixture, which redirects XDG_DATA_HOME for the whole class and restores it at
 * the end.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using NorraTia.Services;

namespace NorraTia.Tests;

public class ProgramsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder, which Dispose
    /// removes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("norratia-programs-").FullName;

    public void Dispose()
    {
        // Read-only attributes are cleared first, so files a test left read-only do not block the
        // recursive delete.
        foreach (string file in Directory.EnumerateFiles(_dir, "*", SearchOption.AllDirectories))
            File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void DeleteLeftovers_removes_files_folders_and_shortcuts_and_counts_what_it_could_not_remove()
    {
        string file = Path.Combine(_dir, "Tool.ini");
        File.WriteAllText(file, "[settings]");
        // The file and readme.txt inside the folder are both read-only, so removal has to cope
        // with that attribute.
        File.SetAttributes(file, FileAttributes.ReadOnly);
        string folder = Path.Combine(_dir, "Tool");
        Directory.CreateDirectory(Path.Combine(folder, "plugins"));
        File.WriteAllText(Path.Combine(folder, "plugins", "a.dll"), "x");
        File.WriteAllText(Path.Combine(folder, "readme.txt"), "x");
        File.SetAttributes(Path.Combine(folder, "readme.txt"), FileAttributes.ReadOnly);
        string shortcut = Path.Combine(_dir, "Tool.lnk");
        // A shortcut leftover only needs to exist as a file here.
        File.WriteAllBytes(shortcut, new byte[] { 0x4C, 0, 0, 0 });
        var log = new List<string>();

        var (removed, failed) = UninstallerUtils.DeleteLeftovers(new List<LeftoverItem>
        {
            new() { Path = file, Type = LeftoverType.File },
            new() { Path = folder, Type = LeftoverType.Folder },
            new() { Path = @"HKEY_NOWHERE\Software\Tool", Type = LeftoverType.RegistryKey },
            new() { Path = shortcut, Type = LeftoverType.Shortcut },
        }, log.Add);

        // The three file-system items are removed; the key under a hive that does not exist is the
        // one failure, and it is logged with its path.
        Assert.Equal((3, 1), (removed, failed));
        Assert.False(File.Exists(file));
        Assert.False(Directory.Exists(folder));
        Assert.False(File.Exists(shortcut));
        Assert.Contains(log, l => l.StartsWith("Could not delete") && l.Contains("HKEY_NOWHERE"));
    }

    [Fact]
    public void IsInstalled_matches_package_patterns_in_any_case_and_in_part()
    {
        var apps = DebloaterApps.GetAll();
        // Looks each app up by display name; Single fails the test if a name is missing or
        // repeated.
        AppInfo App(string name) => apps.Single(a => a.DisplayName == name);
        var packages = new List<string> { "Microsoft.BingNews", "Microsoft.3DViewer", "Microsoft.RemoteDesktop", "OEM_Support_Tool" };

        Assert.True(DebloatService.IsInstalled(App("Microsoft News"), packages));
        Assert.True(DebloatService.IsInstalled(App("3D Viewer (Legacy)"), packages));        // pattern "microsoft.3dviewer"
        Assert.True(DebloatService.IsInstalled(App("Microsoft Remote Desktop"), packages));  // pattern "RemoteDesktop"
        Assert.False(DebloatService.IsInstalled(App("Microsoft Bing Search"), packages));
        Assert.False(DebloatService.IsInstalled(App("Microsoft 3D Viewer"), packages));       // "Microsoft.Microsoft3DViewer"
        // A desktop application is looked up among installed programs, never among AppX packages.
        Assert.False(DebloatService.IsInstalled(App("OEM_Support_Tool"), packages));
    }

    [Fact]
    public void Inspect_reads_the_name_table_of_a_font_file()
    {
        string path = Path.Combine(_dir, "norra.ttf");
        // Ten name records: family and style under both the basic and the typographic ids, two
        // full names with different language codes, a version with a prefix, and one Mac-platform
        // record.
        File.WriteAllBytes(path, Sfnt(0x00010000, 0,
            (1, 0, 0, 16, "Mac Family"),
            (3, 1, 0x409, 0, "(c) NorraTia test foundry"),
            (3, 1, 0x409, 1, "Norra Test Semibold"),
            (3, 1, 0x409, 2, "Regular"),
            (3, 1, 0x407, 4, "Norra Test Halbfett"),
            (3, 1, 0x409, 4, "Norra Test Semibold"),
            (3, 1, 0x409, 5, "Version 1.25;hotfix"),
            (3, 1, 0x409, 8, "NorraTia Type"),
            (3, 1, 0x409, 16, "Norra Test"),
            (3, 1, 0x409, 17, "Semibold")));

        FontInfo font = FontService.Inspect(path);

        // The expected family and style are the typographic records' text, not the basic ones, and
        // the Mac-platform family record is not the one picked.
        Assert.Equal("Norra Test", font.FamilyName);
        Assert.Equal("Semibold", font.StyleName);
        // Of the two full-name records, the expected one has the same language code as the other
        // Windows-platform records.
        Assert.Equal("Norra Test Semibold", font.FullName);
        // The leading "Version " is stripped, and the rest, suffix included, is kept.
        Assert.Equal("1.25;hotfix", font.Version);
        Assert.Equal("(c) NorraTia test foundry", font.Copyright);
        Assert.Equal("NorraTia Type", font.Foundry);
        Assert.Equal("TrueType", font.Format);
        Assert.Equal(1, font.FaceCount);
        Assert.True(font.FileExists);
        Assert.Equal(new FileInfo(path).Length, font.FileSize);
        // DisplayName joins family and style with an em dash.
        Assert.Equal("Norra Test — Semibold", font.DisplayName);
    }

    [Fact]
    public void Inspect_reads_the_first_face_of_a_collection_and_returns_no_family_for_a_file_that_is_not_a_font()
    {
        // The collection header holds tag, version and face count in 12 bytes, then one 4-byte
        // offset per face, so the first face starts at 20.
        const int header = 12 + 2 * 4;
        byte[] first = Sfnt(0x4F54544F, header, (3, 1, 0x409, 1, "Norra Pair"), (3, 1, 0x409, 2, "Italic"));
        // The second face's fileOffset is 20 plus the first face's length, which is where it is
        // appended, so its table offset points inside it.
        byte[] second = Sfnt(0x4F54544F, header + first.Length, (3, 1, 0x409, 1, "Norra Other"), (3, 1, 0x409, 2, "Bold"));
        var ttc = new List<byte>();
        Put32(ttc, 0x74746366); Put32(ttc, 0x00010000); Put32(ttc, 2);
        // Face offsets written here match the fileOffset values given to Sfnt.
        Put32(ttc, header); Put32(ttc, (uint)(header + first.Length));
        ttc.AddRange(first);
        ttc.AddRange(second);
        string collection = Path.Combine(_dir, "pair.otc");
        File.WriteAllBytes(collection, ttc.ToArray());
        string notAFont = Path.Combine(_dir, "notes.ttf");
        File.WriteAllText(notAFont, "this is not a font");

        FontInfo pair = FontService.Inspect(collection);
        FontInfo broken = FontService.Inspect(notAFont);

        // Only the first face is read, while FaceCount reports both.
        Assert.Equal(("Norra Pair", "Italic"), (pair.FamilyName, pair.StyleName));
        Assert.Equal(2, pair.FaceCount);
        Assert.Equal("OpenType Collection", pair.Format);
        // A text file with a font extension gives an empty family instead of an exception, and it
        // still reports that the file exists.
        Assert.Equal("", broken.FamilyName);
        Assert.True(broken.FileExists);
    }

    /// <summary>A font file holding only an sfnt header and a 'name' table; table offsets count from fileOffset.</summary>
    private static byte[] Sfnt(uint version, int fileOffset, params (int Platform, int Encoding, int Language, int NameId, string Text)[] names)
    {
        // Strings and 12-byte records are built separately, because each record stores its
        // string's offset, which is the strings' length so far.
        var strings = new List<byte>();
        var records = new List<byte>();
        foreach (var n in names)
        {
            // Mac-platform strings are single-byte Latin-1; every other platform is UTF-16
            // big-endian.
            byte[] text = n.Platform == 1 ? Encoding.Latin1.GetBytes(n.Text) : Encoding.BigEndianUnicode.GetBytes(n.Text);
            Put16(records, n.Platform); Put16(records, n.Encoding); Put16(records, n.Language);
            Put16(records, n.NameId); Put16(records, text.Length); Put16(records, strings.Count);
            strings.AddRange(text);
        }
        var name = new List<byte>();
        // Name-table header: format 0, record count, and the offset where strings start, which is
        // the 6-byte header plus all records.
        Put16(name, 0); Put16(name, names.Length); Put16(name, 6 + records.Count);
        name.AddRange(records);
        name.AddRange(strings);

        var font = new List<byte>();
        // sfnt header for a single table, 12 bytes, followed by that table's 16-byte record.
        Put32(font, version); Put16(font, 1); Put16(font, 16); Put16(font, 0); Put16(font, 0);
        // The name table starts right after those 28 bytes, shifted by fileOffset because offsets
        // count from the file start: 28 for a lone font, 20 + 28 = 48 for the collection's first
        // face.
        Put32(font, 0x6E616D65); Put32(font, 0); Put32(font, (uint)(fileOffset + 12 + 16)); Put32(font, (uint)name.Count);
        font.AddRange(name);
        return font.ToArray();
    }

    /// <summary>
    /// Big-endian: the high byte goes first, and only the low 16 bits of value are written.
    /// </summary>
    private static void Put16(List<byte> to, int value) { to.Add((byte)(value >> 8)); to.Add((byte)value); }
    /// <summary>
    /// Upper half, then lower half, giving four big-endian bytes.
    /// </summary>
    private static void Put32(List<byte> to, uint value) { Put16(to, (int)(value >> 16)); Put16(to, (int)(value & 0xFFFF)); }
}

/// <summary>The snapshot file and the process-killer log live under LocalApplicationData, which XDG_DATA_HOME moves.</summary>
public sealed class ProgramsDataHome : IDisposable
{
    /// <summary>
    /// The value from before the fixture, possibly null, which Dispose puts back.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    public string Dir { get; } = Directory.CreateTempSubdirectory("norratia-data-").FullName;

    /// <summary>
    /// Set once for the class, before any of its tests run.
    /// </summary>
    public ProgramsDataHome() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        Directory.Delete(Dir, true);
    }
}

[Collection("Environment")]
public class ProgramsEnvironmentTests : IClassFixture<ProgramsDataHome>
{
    private readonly ProgramsDataHome _home;

    public ProgramsEnvironmentTests(ProgramsDataHome home) => _home = home;

    [Fact]
    public void Snapshot_date_reads_back_as_written_when_the_culture_changes()
    {
        // The culture is saved and restored in finally, so a failed assertion does not leave
        // another culture on this thread.
        CultureInfo culture = CultureInfo.CurrentCulture;
        try
        {
            // en-GB writes day/month, which en-US reads as month/day; ja-JP writes an AM/PM mark en-US cannot read.
            foreach (string writer in new[] { "en-GB", "ja-JP" })
            {
                CultureInfo.CurrentCulture = new CultureInfo(writer);
                // A one-second margin on each side bounds the snapshot time the file must hold.
                DateTime before = DateTime.Now.AddSeconds(-1);
                FileAssociations.SaveSnapshot(new List<AssociationInfo>
                {
                    new() { Extension = ".mp3", ProgId = "NorraTia.Audio" },
                    new() { Extension = "https", ProgId = "" },
                });
                DateTime after = DateTime.Now.AddSeconds(1);
                // The date must come from the file's own line, not from the file's time stamp.
                string file = Directory.GetFiles(_home.Dir, "file-associations-snapshot.txt", SearchOption.AllDirectories).Single();
                File.SetLastWriteTime(file, new DateTime(2001, 1, 1));

                // Reading under en-US, whose date order and AM/PM marks differ from both writers,
                // shows the stored date does not depend on the current culture.
                CultureInfo.CurrentCulture = new CultureInfo("en-US");
                DateTime? taken = FileAssociations.GetSnapshotDate();
                var loaded = FileAssociations.LoadSnapshot();

                Assert.NotNull(taken);
                Assert.InRange(taken!.Value, before, after);
                // Entries come back in saved order, and an empty ProgId stays empty.
                Assert.Equal(new[] { (".mp3", "NorraTia.Audio"), ("https", "") }, loaded.Select(a => (a.Extension, a.ProgId)));
            }
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void Kill_ends_the_process_and_reports_one_that_already_exited()
    {
        // A real child process gives a live PID to end.
        using var process = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false })!;
        var log = new List<string>();

        bool killed = ProcessKiller.Kill(process.Id, "sleep", log.Add);
        // The wait caps the test at ten seconds and ensures the process has exited before the
        // second call.
        Assert.True(process.WaitForExit(10000));
        bool again = ProcessKiller.Kill(process.Id, "sleep", log.Add);

        Assert.True(killed);
        // A process that is already gone still counts as success, with its own log wording.
        Assert.True(again);
        Assert.Equal(new[] { $"Ended sleep (PID {process.Id})", $"Already exited: sleep (PID {process.Id})" }, log);
    }
}
