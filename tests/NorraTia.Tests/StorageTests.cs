/*
 * Tests the disk-space scans and the fast-find index on a small tree of files whose sizes are set
 * without writing data. MakeTree gives each top-level folder a known total, so ordering and sizes
 * can be checked exactly. Symbolic links back to the root check that scans and the index do not
 * walk folder links. Each test deletes its tree in finally.
 */
using NorraTia.Services;

namespace NorraTia.Tests;

public class StorageTests
{
    private static string MakeTree()
    {
        // A random name per call, so tests never share a tree.
        var root = Path.Combine(Path.GetTempPath(), "norratia-storage-" + Guid.NewGuid().ToString("N"));
        Make(Path.Combine(root, "Games", "Saves", "slot1.sav"), 2000);
        Make(Path.Combine(root, "Games", "readme.txt"), 100);
        Make(Path.Combine(root, "Music", "Song.mp3"), 500);
        Directory.CreateDirectory(Path.Combine(root, "Empty"));
        Make(Path.Combine(root, "Videos", "holiday.mkv"), 9000);
        // A file directly in the root, outside every child folder.
        Make(Path.Combine(root, "backup.iso"), 5000);
        return root;
    }

    private static void Make(string path, long size)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var stream = File.Create(path);
        // SetLength gives the file its size without writing content.
        stream.SetLength(size);
    }

    [Fact]
    public void Disk_space_scan_sizes_folders_and_lists_the_largest_files()
    {
        var root = MakeTree();
        try
        {
            var folders = FileScanService.GetChildFolders(root, CancellationToken.None);
            // Largest first: Videos 9000, Games 2000 + 100 = 2100, Music 500, Empty 0; backup.iso
            // sits in the root and is not a folder.
            Assert.Equal(new[] { "Videos", "Games", "Music", "Empty" }, folders.Select(f => f.Name));
            Assert.Equal(new long[] { 9000, 2100, 500, 0 }, folders.Select(f => f.Size));
            // Games has the Saves subfolder, and Empty has none.
            Assert.True(folders[1].HasChildren);
            Assert.False(folders[3].HasChildren);

            // Files of at least 1000 bytes are slot1.sav, holiday.mkv and backup.iso, and a limit
            // of 2 keeps the two largest, 9000 and 5000.
            var large = FileScanService.FindLargeFiles(root, 1000, 2, CancellationToken.None);
            Assert.Equal(new[] { "holiday.mkv", "backup.iso" }, large.Select(f => f.Name));
            Assert.Equal(Path.Combine(root, "Videos", "holiday.mkv"), large[0].Path);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void Disk_space_scans_count_a_folder_once_when_a_link_points_back_to_the_root()
    {
        var root = MakeTree();
        try
        {
            // Followed, the link would walk the whole tree again inside Music, level after level.
            Directory.CreateSymbolicLink(Path.Combine(root, "Music", "Loop"), root);
            // The 20-second cancellation ends the test if the link is followed.
            using var bounded = new CancellationTokenSource(TimeSpan.FromSeconds(20));

            Assert.Equal(new long[] { 9000, 2100, 500, 0 }, FileScanService.GetChildFolders(root, bounded.Token).Select(f => f.Size));
            // With a limit of 0, all three large files come back, each once.
            Assert.Equal(3, FileScanService.FindLargeFiles(root, 1000, 0, bounded.Token).Count);
            // Every file has a different size, so a duplicate could only come from walking the
            // linked tree a second time.
            Assert.Empty(FileScanService.FindDuplicates(new[] { root }, 1000, bounded.Token, _ => { }));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void Cancelled_disk_space_scan_is_reported_as_cancelled()
    {
        var root = MakeTree();
        try
        {
            using var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            // A token that is already cancelled before the call makes both scans throw.
            Assert.ThrowsAny<OperationCanceledException>(() => FileScanService.GetChildFolders(root, cancelled.Token));
            Assert.ThrowsAny<OperationCanceledException>(() => FileScanService.FindLargeFiles(root, 1000, 50, cancelled.Token));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void Fast_find_indexes_every_name_and_searches_with_its_options()
    {
        var root = MakeTree();
        try
        {
            Make(Path.Combine(root, "Music", "cover.jpg"), 1);
            // A link to a folder is listed but not followed, so loops cannot run the index forever.
            Directory.CreateSymbolicLink(Path.Combine(root, "Music", "Loop"), root);
            var progress = new List<string>();

            var index = FastFindIndex.Build(new[] { root }, CancellationToken.None, progress.Add);
            // Games, Saves, Music, Loop, Empty, Videos and six files.
            Assert.Equal(12, index.TotalCount);
            Assert.Contains(progress, p => p.Contains(root));

            var all = new FastFindOptions();
            // Search ignores case.
            Assert.Equal(new[] { "Song.mp3" }, index.Search("SONG", all, 10, CancellationToken.None).Select(f => f.Name));
            var song = index.Search("song", all, 10, CancellationToken.None).Single();
            Assert.Equal(Path.Combine(root, "Music"), song.Folder);
            Assert.Equal(500, song.Size);
            Assert.False(song.IsDirectory);

            // With files excluded, only the Saves folder matches; slot1.sav does not contain
            // "save".
            Assert.Equal(new[] { "Saves" }, index.Search("save", new FastFindOptions { IncludeFiles = false }, 10, CancellationToken.None).Select(f => f.Name));
            // Matching on the full path finds the two files inside Games through their folder
            // name.
            Assert.Equal(2, index.Search("games", new FastFindOptions { MatchFullPath = true }, 10, CancellationToken.None).Count(f => !f.IsDirectory));
            // Matching on name only finds no file called games, and folders are excluded.
            Assert.Empty(index.Search("games", new FastFindOptions { IncludeFolders = false }, 10, CancellationToken.None));
            // Many entries contain a dot, yet a limit of 1 returns just one.
            Assert.Single(index.Search(".", all, 1, CancellationToken.None));
        }
        finally { Directory.Delete(root, true); }
    }
}
