/*
 * Measures disk use and finds large and duplicate files by walking folder trees with an explicit
 * stack instead of recursion. Every walk drops folders named in the skip list, and NoLinks drops
 * reparse-point subfolders. An error reading one file or folder skips only that item, while
 * cancellation is checked at each folder and reaches the caller. GetChildFolders sizes each
 * immediate subfolder with a full DirectorySize walk. FindDuplicates narrows candidates in three
 * passes: equal length, then a SHA-256 of the first bytes, then a SHA-256 of the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace NorraTia.Services;

/// <summary>A folder with the size of everything under it.</summary>
public sealed class FolderUsage
{
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    /// <summary>
    /// True when the folder holds any entry, file or subfolder; also false when its contents could
    /// not be listed.
    /// </summary>
    public bool HasChildren { get; set; }
}

/// <summary>A file found by a size scan.</summary>
public sealed class LargeFile
{
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public DateTime Modified { get; set; }
}

public sealed class DuplicateGroup
{
    public string Hash { get; set; }
    public long Size { get; set; }
    public List<LargeFile> Files { get; set; }
    /// <summary>
    /// Bytes freed by keeping one copy: three copies of a 10 MB file give 10 MB × 2 = 20 MB; Max
    /// keeps an empty list at zero instead of a negative value.
    /// </summary>
    public long WastedBytes => Size * Math.Max(0, Files.Count - 1);
}

public static class FileScanService
{
    /// <summary>
    /// Matched case-insensitively against the last segment of a folder at any depth, not only at a
    /// drive root; a matching folder and everything beneath it are skipped.
    /// </summary>
    private static readonly string[] SkipFolderNames = { "System Volume Information", "$Recycle.Bin", "Config.Msi" };
    /// <summary>
    /// Number of leading bytes QuickHash reads; files that first differ after this point are
    /// separated only by FullHash.
    /// </summary>
    private const int SampleSize = 8192;
    // Links and junctions are not followed: one pointing to an ancestor would walk the same files forever.
    private static readonly EnumerationOptions NoLinks = new() { AttributesToSkip = FileAttributes.ReparsePoint };

    private static bool IsSkippedFolder(string path)
    {
        // The trailing separator is trimmed first because GetFileName of a path ending in a
        // separator is empty, so D:\$Recycle.Bin\ would otherwise not match.
        var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
        return SkipFolderNames.Any(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Sums the Length of every file under path, the root's own files included; this is the logical
    /// size, not the space allocated on disk.
    /// </summary>
    public static long DirectorySize(string path, CancellationToken token)
    {
        long total = 0;
        // An explicit stack keeps deep trees from overflowing the call stack; visiting order does
        // not matter for a sum.
        var stack = new Stack<string>();
        stack.Push(path);
        while (stack.Count > 0)
        {
            // Outside the try below, so the catch-all cannot swallow cancellation.
            token.ThrowIfCancellationRequested();
            var current = stack.Pop();
            // The root is tested too, so calling this on a skipped folder returns 0.
            if (IsSkippedFolder(current)) continue;
            // If listing the folder fails, its remaining files and all its subfolders are left
            // out, because the subfolder loop runs after the file loop inside the same try.
            try
            {
                // A file that vanishes or cannot be read is left out of the total without stopping
                // the rest of the folder.
                foreach (var file in Directory.EnumerateFiles(current))
                    try { total += new FileInfo(file).Length; } catch { }
                foreach (var dir in Directory.EnumerateDirectories(current, "*", NoLinks))
                    stack.Push(dir);
            }
            catch { }
        }
        return total;
    }

    /// <summary>
    /// Lists only the immediate subfolders of path, each with the size of its whole subtree,
    /// largest first.
    /// </summary>
    public static List<FolderUsage> GetChildFolders(string path, CancellationToken token)
    {
        var folders = new List<FolderUsage>();
        // Cancellation from this loop or from DirectorySize is rethrown by the first catch; any
        // other error ends the loop and returns the folders found so far, still sorted.
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(path, "*", NoLinks))
            {
                token.ThrowIfCancellationRequested();
                if (IsSkippedFolder(dir)) continue;
                var hasChildren = false;
                // Any entry counts, file or folder; a folder that cannot be listed gets false.
                try { hasChildren = Directory.EnumerateFileSystemEntries(dir).Any(); } catch { }
                // Each child's size comes from a complete DirectorySize walk, so this call costs
                // as much as walking everything under path.
                folders.Add(new FolderUsage
                {
                    Path = dir,
                    Name = Path.GetFileName(dir),
                    Size = DirectorySize(dir, token),
                    HasChildren = hasChildren
                });
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { }
        folders.Sort((a, b) => b.Size.CompareTo(a.Size));
        return folders;
    }

    /// <summary>
    /// Collects every file of at least minimumBytes under root, then keeps the largest; a max of
    /// zero or less means no limit.
    /// </summary>
    public static List<LargeFile> FindLargeFiles(
        string root, long minimumBytes, int max, CancellationToken token, Action<string>? progress = null)
    {
        var found = new List<LargeFile>();
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            var current = stack.Pop();
            if (IsSkippedFolder(current)) continue;
            try
            {
                foreach (var file in Directory.EnumerateFiles(current))
                {
                    try
                    {
                        var fi = new FileInfo(file);
                        // Smaller files are dropped here, so only matches are held in memory.
                        if (fi.Length < minimumBytes) continue;
                        found.Add(new LargeFile
                        {
                            Path = fi.FullName,
                            Name = fi.Name,
                            Size = fi.Length,
                            Modified = fi.LastWriteTime
                        });
                    }
                    catch { }
                }
                foreach (var dir in Directory.EnumerateDirectories(current, "*", NoLinks))
                    stack.Push(dir);
            }
            catch { }
        }
        found.Sort((a, b) => b.Size.CompareTo(a.Size));
        // With max 100 and 250 matches, the 100 largest come back, since the descending sort puts
        // them first for Take.
        return max > 0 && found.Count > max ? found.Take(max).ToList() : found;
    }

    /// <summary>
    /// Groups files under all the roots that have identical content and are at least minimumBytes
    /// long, with the most wasted space first.
    /// </summary>
    public static List<DuplicateGroup> FindDuplicates(
        string[] roots, long minimumBytes, CancellationToken token, Action<string> progress)
    {
        // Maps each length to the paths that have it; only a length shared by two or more files
        // can hold duplicates, so this pass reads no file content.
        var bySize = new Dictionary<long, List<string>>();
        foreach (var root in roots)
        {
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                var current = stack.Pop();
                if (IsSkippedFolder(current)) continue;
                try
                {
                    foreach (var file in Directory.EnumerateFiles(current))
                    {
                        try
                        {
                            var fi = new FileInfo(file);
                            if (fi.Length < minimumBytes) continue;
                            if (!bySize.TryGetValue(fi.Length, out var list))
                            {
                                list = new List<string>();
                                bySize[fi.Length] = list;
                            }
                            list.Add(fi.FullName);
                        }
                        catch { }
                    }
                    foreach (var dir in Directory.EnumerateDirectories(current, "*", NoLinks))
                        stack.Push(dir);
                }
                catch { }
            }
        }

        // With lengths {1000: a, b, c} and {2000: d}, one set remains and the progress count is 3.
        var candidateSets = bySize.Where(s => s.Value.Count > 1).ToList();
        progress?.Invoke(Strings.ScanDuplicatesProgress + candidateSets.Sum(s => s.Value.Count) + Strings.Files);

        var result = new List<DuplicateGroup>();
        foreach (var sizeGroup in candidateSets)
        {
            token.ThrowIfCancellationRequested();
            // Second pass: files of one length are split by a hash of their leading bytes, and
            // files that cannot be read (null hash) or whose hash appears once are dropped.
            var quick = sizeGroup.Value
                .Select(p => new { Path = p, Hash = QuickHash(p) })
                .Where(x => x.Hash != null)
                .GroupBy(x => x.Hash!)
                .Where(g => g.Count() > 1);
            foreach (var qGroup in quick)
            {
                // Third pass reads whole files, but only those whose leading bytes matched, so
                // most non-duplicates are never read in full.
                var byFull = qGroup.Select(x => new { x.Path, Hash = FullHash(x.Path, token) })
                    .Where(x => x.Hash != null)
                    .GroupBy(x => x.Hash!)
                    .Where(g => g.Count() > 1);
                foreach (var fullGroup in byFull)
                {
                    result.Add(new DuplicateGroup
                    {
                        Hash = fullGroup.Key,
                        Size = sizeGroup.Key,
                        Files = fullGroup.Select(x =>
                        {
                            var fi = new FileInfo(x.Path);
                            // Size is the bucket's length instead of a fresh read; LastWriteTime
                            // is read again here.
                            return new LargeFile { Path = fi.FullName, Name = fi.Name, Size = sizeGroup.Key, Modified = fi.LastWriteTime };
                        }).ToList()
                    });
                }
            }
        }
        // Largest WastedBytes first.
        result.Sort((a, b) => b.WastedBytes.CompareTo(a.WastedBytes));
        return result;
    }

    /// <summary>
    /// Base64 SHA-256 of the first SampleSize bytes, or of the whole file if it is shorter; null
    /// when the file cannot be opened or read, which drops it from the comparison.
    /// </summary>
    private static string? QuickHash(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var sha = SHA256.Create();
            var buffer = new byte[SampleSize];
            var read = stream.Read(buffer, 0, buffer.Length);
            return Convert.ToBase64String(sha.ComputeHash(buffer, 0, read));
        }
        catch { return null; }
    }

    /// <summary>
    /// Streams the whole file through SHA-256 in 128 KB blocks and checks cancellation between
    /// blocks, so a large file can be abandoned mid-read; cancellation is rethrown and any other
    /// failure gives null.
    /// </summary>
    private static string? FullHash(string path, CancellationToken token)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var sha = SHA256.Create();
            var buffer = new byte[128 * 1024];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                token.ThrowIfCancellationRequested();
                sha.TransformBlock(buffer, 0, read, null, 0);
            }
            // An empty final block completes the hash so that sha.Hash holds the result.
            sha.TransformFinalBlock(buffer, 0, 0);
            return Convert.ToBase64String(sha.Hash!);
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }
}
