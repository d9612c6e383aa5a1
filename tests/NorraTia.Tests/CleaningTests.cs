/*
 * Exercises the cleaners on throwaway folders: junk cleaning of a category rooted at WINDIR,
 * clearing one browser data kind from a profile folder, shredding a file that has a second hard
 * link, and cancelling a free-space wipe. The junk and browser tests measure first, clean, then
 * measure again to see zero, so sizing and cleaning must agree on which files count. The class
 * joins the xUnit "Environment" collection, so its tests run one at a time with the other classes
 * there and its WINDIR change cannot leak into them.
 */
using System.Runtime.InteropServices;
using NorraTia.Services;

namespace NorraTia.Tests;

[Collection("Environment")]
public class CleaningTests
{
    private static string MakeFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "norratia-clean-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Creates any missing parent folders first, since the tests place files several levels deep.
    /// </summary>
    private static void WriteBytes(string path, int count)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[count]);
    }

    [Fact]
    public void Junk_category_is_measured_and_cleaned_down_to_an_empty_folder()
    {
        var windows = MakeFolder();
        var saved = Environment.GetEnvironmentVariable("WINDIR");
        try
        {
            // Pointing WINDIR at the temp folder makes the prefetch category resolve inside it.
            // The finally block puts the old value back even when an assert fails.
            Environment.SetEnvironmentVariable("WINDIR", windows);
            var prefetch = Path.Combine(windows, "Prefetch");
            WriteBytes(Path.Combine(prefetch, "APP.EXE-1234.pf"), 1000);
            WriteBytes(Path.Combine(prefetch, "old", "GAME.EXE-99.pf"), 500);
            WriteBytes(Path.Combine(windows, "keep.txt"), 7);

            var category = JunkCleanerService.GetCategories().Single(c => c.Id == "prefetch");
            // 1000 bytes at the top plus 500 in the "old" subfolder gives 1500: nested files
            // count, and keep.txt outside Prefetch does not.
            Assert.Equal(1500, JunkCleanerService.GetSize(category));

            // Clean returns the number of bytes it removed, and it empties the folder without
            // deleting the folder itself.
            Assert.Equal(1500, JunkCleanerService.Clean(category, _ => { }));
            Assert.True(Directory.Exists(prefetch));
            Assert.Empty(Directory.EnumerateFileSystemEntries(prefetch));
            Assert.True(File.Exists(Path.Combine(windows, "keep.txt")));
            Assert.Equal(0, JunkCleanerService.GetSize(category));
        }
        finally
        {
            Environment.SetEnvironmentVariable("WINDIR", saved);
            Directory.Delete(windows, true);
        }
    }

    [Fact]
    public void Browser_cache_is_measured_and_cleared_without_touching_other_data()
    {
        var profileDir = MakeFolder();
        try
        {
            WriteBytes(Path.Combine(profileDir, "Cache", "Cache_Data", "data_0"), 300);
            WriteBytes(Path.Combine(profileDir, "Cache", "index"), 20);
            WriteBytes(Path.Combine(profileDir, "Code Cache", "js", "f1"), 80);
            WriteBytes(Path.Combine(profileDir, "Cookies"), 64);
            var profile = new BrowserProfile { Browser = "Chrome", ProfileName = "Default", Path = profileDir };
            var cache = BrowserCleanerService.GetDataKinds().Single(k => k.Id == "Cache");

            // Cache holds 300 + 20 bytes and Code Cache holds 80, giving 400. The 64-byte Cookies
            // file lies outside this kind and must survive the clean.
            Assert.Equal(400, BrowserCleanerService.MeasureKind(profile, cache));
            Assert.Equal(400, BrowserCleanerService.Clean(profile, cache, _ => { }));

            Assert.Equal(0, BrowserCleanerService.MeasureKind(profile, cache));
            Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(profileDir, "Cache")));
            Assert.Equal(64, new FileInfo(Path.Combine(profileDir, "Cookies")).Length);
        }
        finally { Directory.Delete(profileDir, true); }
    }

    /// <summary>
    /// libc's link creates a hard link and returns 0 on success, so this test needs a Unix-like
    /// system.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int link(string existing, string created);

    [Fact]
    public void Shredding_removes_the_file_and_its_bytes_and_reports_a_missing_file()
    {
        var folder = MakeFolder();
        try
        {
            var target = Path.Combine(folder, "secret.bin");
            var original = new byte[1536 * 1024];
            Random.Shared.NextBytes(original);
            File.WriteAllBytes(target, original);
            // A second name for the same data: plain deletion would leave the bytes readable through it.
            var second = Path.Combine(folder, "second-name");
            Assert.Equal(0, link(target, second));
            // The file is made read-only, so the shredder must get past that flag before it can
            // overwrite and delete it.
            new FileInfo(target).IsReadOnly = true;

            var method = ShredderService.GetMethods()[0];
            var log = new List<string>();
            Assert.True(ShredderService.Shred(target, method, log.Add, CancellationToken.None));

            Assert.Equal(new[] { second }, Directory.GetFiles(folder));
            // The second name shares the same data. Finding no copy of the first 64 original bytes
            // through it shows the bytes were overwritten in place, not just unlinked.
            Assert.True(File.ReadAllBytes(second).AsSpan().IndexOf(original.AsSpan(0, 64)) < 0);

            // Shredding a name that no longer exists returns false and logs a "not found" line.
            Assert.False(ShredderService.Shred(target, method, log.Add, CancellationToken.None));
            Assert.Contains(log, l => l.Contains("not found"));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void Cancelling_a_free_space_wipe_stops_cipher()
    {
        using var box = new Sandbox();
        box.Tool("cipher.exe", "sleep 60");
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
        var watch = System.Diagnostics.Stopwatch.StartNew();

        // The token fires after half a second, while the tool given to the box would run for 60
        // seconds. Returning within 30 seconds shows the wait was cut short rather than run to the
        // end.
        Assert.ThrowsAny<OperationCanceledException>(() => ShredderService.WipeFreeSpace("C:", _ => { }, cancel.Token));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));
    }
}
