using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace NorraTia.Services;

/// <summary>A file or folder location reported by the filesystem locator.</summary>
public sealed class FoundFile
{
    public string Name { get; set; }
    public string Path { get; set; }
    public string Folder { get; set; }
    public bool IsDirectory { get; set; }
    public long Size { get; set; }
    public DateTime Modified { get; set; }
}

/// <summary>Options that control how a FastFindIndex search is run.</summary>
public sealed class FastFindOptions
{
    public bool IncludeFiles = true;
    public bool IncludeFolders = true;
    public bool MatchFullPath;
}

/// <summary>Every file and folder name under a set of roots, read once and kept in memory for instant search.</summary>
public sealed class FastFindIndex
{
    private readonly List<FoundFile> _items = new List<FoundFile>();

    public int TotalCount => _items.Count;
    public TimeSpan BuildTime { get; private set; }

    /// <summary>Reads every name under the roots (null: every ready fixed drive). Folders that cannot be
    /// read are skipped; reparse points (junctions, links) are listed but not followed.</summary>
    public static FastFindIndex Build(IEnumerable<string>? roots, CancellationToken token, Action<string> progress)
    {
        var watch = Stopwatch.StartNew();
        var index = new FastFindIndex();
        roots ??= DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => d.RootDirectory.FullName)
            .ToList();
        // AttributesToSkip = 0 replaces the default skip of hidden and system entries, so those
        // are indexed too. Recursion stays off because the stack below does the walking and
        // decides which folders to enter.
        var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0, RecurseSubdirectories = false };

        foreach (var root in roots)
        {
            progress("Indexing " + root);
            int before = index._items.Count;
            // An explicit stack rather than recursion, so a deep tree cannot overflow the call
            // stack; folders come out depth-first, in no sorted order.
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                // Cancelling throws out of Build, so a half-built index is never returned.
                token.ThrowIfCancellationRequested();
                var folder = stack.Pop();
                try
                {
                    foreach (var entry in new DirectoryInfo(folder).EnumerateFileSystemInfos("*", options))
                    {
                        bool isDirectory = (entry.Attributes & FileAttributes.Directory) != 0;
                        index._items.Add(new FoundFile
                        {
                            Name = entry.Name,
                            Path = entry.FullName,
                            Folder = folder,
                            IsDirectory = isDirectory,
                            Size = isDirectory ? 0 : ((FileInfo)entry).Length,
                            Modified = entry.LastWriteTime
                        });
                        // A junction back to an ancestor would otherwise walk the same tree
                        // forever.
                        if (isDirectory && (entry.Attributes & FileAttributes.ReparsePoint) == 0)
                            stack.Push(entry.FullName);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            progress("  " + (index._items.Count - before).ToString("n0") + " items in " + root);
        }

        index.BuildTime = watch.Elapsed;
        return index;
    }

    /// <summary>Case-insensitive substring match on the name (or the full path), at most max results.</summary>
    public List<FoundFile> Search(string query, FastFindOptions options, int max, CancellationToken token)
    {
        var found = new List<FoundFile>();
        for (int i = 0; i < _items.Count; i++)
        {
            // Checks for cancellation once every 65,536 items (i = 0, 65536, 131072…), keeping the
            // test out of the per-item work.
            if ((i & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
            var item = _items[i];
            if (item.IsDirectory ? !options.IncludeFolders : !options.IncludeFiles) continue;
            var text = options.MatchFullPath ? item.Path : item.Name;
            if (!text.Contains(query, StringComparison.OrdinalIgnoreCase)) continue;
            found.Add(item);
            if (found.Count >= max) break;
        }
        return found;
    }
}
