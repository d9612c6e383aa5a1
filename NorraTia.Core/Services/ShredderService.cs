using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace NorraTia.Services;

/// <summary>Overwrites files before deleting them, and wipes a drive's free space.</summary>
public static class ShredderService
{
    /// <summary>
    /// Size of each write. A file smaller than this gets a buffer of its own length.
    /// </summary>
    private const int BufferSize = 1024 * 1024;

    /// <summary>How a file is overwritten: one fill per pass, null meaning random bytes.</summary>
    public sealed class ShredMethod
    {
        public string Name { get; set; } = "";
        public byte?[] Fills { get; set; } = Array.Empty<byte?>();
        /// <summary>
        /// One pass per fill. An empty Fills overwrites nothing, but the file is still renamed and
        /// deleted.
        /// </summary>
        public int Passes => Fills.Length;
    }

    /// <summary>The methods offered; the first is the default.</summary>
    public static List<ShredMethod> GetMethods()
    {
        return new List<ShredMethod>
        {
            new ShredMethod { Name = "Random data (1 pass)", Fills = new byte?[] { null } },
            new ShredMethod { Name = "Zeros (1 pass)", Fills = new byte?[] { 0x00 } },
            new ShredMethod { Name = "DoD 5220.22-M (3 passes)", Fills = new byte?[] { 0x00, 0xFF, null } },
            new ShredMethod { Name = "DoD 5220.22-M ECE (7 passes)", Fills = new byte?[] { 0x00, 0xFF, null, null, 0x00, 0xFF, null } },
        };
    }

    /// <summary>Overwrites the whole file once per pass, renames it to a random name, truncates and deletes it.
    /// Returns false (and logs why) when the file could not be destroyed.</summary>
    public static bool Shred(string path, ShredMethod method, Action<string> log, CancellationToken token)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                log("  " + path + " — not found");
                return false;
            }
            // Cleared so that opening the file for writing below does not fail on a read-only
            // file.
            if (info.IsReadOnly) info.IsReadOnly = false;
            long length = info.Length;

            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                // The buffer is at least one byte, so a zero-length file still gets a valid array.
                // For example, a 300-byte file gets a 300-byte buffer and a 5 MB file gets a 1 MB
                // buffer.
                var buffer = new byte[(int)Math.Min(BufferSize, Math.Max(length, 1))];
                foreach (var fill in method.Fills)
                {
                    // A fixed fill is set once per pass. A random pass refills the chunk before
                    // every write instead.
                    if (fill.HasValue) Array.Fill(buffer, fill.Value);
                    // Every pass rewrites from the start over exactly the original length, so the
                    // file never grows.
                    stream.Position = 0;
                    for (long left = length; left > 0;)
                    {
                        token.ThrowIfCancellationRequested();
                        int n = (int)Math.Min(buffer.Length, left);
                        if (!fill.HasValue) RandomNumberGenerator.Fill(buffer.AsSpan(0, n));
                        stream.Write(buffer, 0, n);
                        left -= n;
                    }
                    // Flush(true) pushes the pass through to the disk before the next pass begins.
                    stream.Flush(true);
                }
            }

            // The name goes too: a random one in the same folder, then an empty file, then nothing.
            var renamed = Path.Combine(Path.GetDirectoryName(info.FullName)!, Path.GetRandomFileName());
            File.Move(info.FullName, renamed);
            // The renamed entry is emptied before it is deleted.
            using (new FileStream(renamed, FileMode.Truncate, FileAccess.Write)) { }
            File.Delete(renamed);

            log("  shredded " + path);
            return true;
        }
        catch (OperationCanceledException)
        {
            log("  stopped: " + path + " is partly overwritten and was not deleted");
            // Rethrown so the caller stops the whole batch. The cancel comes before the rename, so
            // the file keeps its own name.
            throw;
        }
        catch (Exception ex)
        {
            log("  could not shred " + path + " — " + ex.Message);
            return false;
        }
    }

    /// <summary>Overwrites the unused space of a drive ("C:") with cipher /w. Can take hours; cancelling stops it.</summary>
    public static void WipeFreeSpace(string letter, Action<string> log, CancellationToken token = default)
    {
        int code = ProcessRunner.Run("cipher.exe", "/w:" + letter.TrimEnd('\\') + "\\", log, Timeout.Infinite, token);
        // Cancellation is checked before the exit code, so a stopped wipe is never reported as
        // done.
        token.ThrowIfCancellationRequested();
        log(code == 0 ? "Free space on " + letter + " wiped." : "cipher exited with code " + code + ".");
    }
}
