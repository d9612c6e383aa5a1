/*
 * Computes checksums of one file by streaming it in 1 MiB chunks and feeding each chunk to every
 * requested algorithm. CRC32 is computed from a table here, and the others use IncrementalHash.
 * NormalizeExpected and KindForLength prepare a pasted checksum for comparison with the lower-case
 * hex digests that Compute produces, and DisplayName gives the label stored with each digest.
 * Compute reports progress as a fraction after every chunk and returns read failures inside the
 * HashResult instead of throwing them.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace NorraTia.Services;

/// <summary>
/// The algorithms Compute can run; KindForLength maps each one's hex digest length back to it.
/// </summary>
public enum HashKind
{
    Crc32,
    Md5,
    Sha1,
    Sha256,
    Sha512
}

/// <summary>
/// The outcome of one Compute call, filled in as the file is read.
/// </summary>
public sealed class HashResult
{
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public TimeSpan Elapsed { get; set; }
    /// <summary>
    /// Set when the file could not be read; Digests stays empty when reading fails.
    /// </summary>
    public string? Error { get; set; }
    /// <summary>
    /// Pairs of display name and lower-case hex, in the order the kinds were first asked for.
    /// </summary>
    public List<(string Name, string Hex)> Digests { get; set; } = new();
}

/// <summary>
/// Checksums of a file: every chosen algorithm fed from one read, so a large file is read once.
/// </summary>
public static class FileHashService
{
    private const int BufferSize = 1024 * 1024;

    /// <summary>
    /// The standard reflected CRC-32 table for polynomial 0xEDB88320, with one entry per byte
    /// value.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++)
            c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    public static string DisplayName(HashKind kind) => kind switch
    {
        HashKind.Crc32 => "CRC32",
        HashKind.Md5 => "MD5",
        HashKind.Sha1 => "SHA-1",
        HashKind.Sha256 => "SHA-256",
        _ => "SHA-512"
    };

    /// <summary>A pasted checksum as the computed ones are written: no spaces, lower case. Never null.</summary>
    public static string NormalizeExpected(string? text) =>
        new string((text ?? "").Where(ch => !char.IsWhiteSpace(ch)).ToArray()).ToLowerInvariant();

    /// <summary>The algorithm whose hex digest has this many characters, or null.</summary>
    public static HashKind? KindForLength(string hex) => hex.Length switch
    {
        8 => HashKind.Crc32,
        32 => HashKind.Md5,
        40 => HashKind.Sha1,
        64 => HashKind.Sha256,
        128 => HashKind.Sha512,
        _ => null
    };

    /// <summary>
    /// Reads the file once and returns its digests in the order asked for. Read errors end up in
    /// <see cref="HashResult.Error"/>; cancelling throws <see cref="OperationCanceledException"/>.
    /// </summary>
    public static HashResult Compute(string path, IEnumerable<HashKind> kinds, CancellationToken token, Action<double> progress)
    {
        var result = new HashResult { Path = path, Name = System.IO.Path.GetFileName(path) };
        var chosen = kinds.Distinct().ToList();
        // Distinct keeps the first occurrence of each kind. CRC32 stays out of this dictionary
        // because it is computed by hand below.
        var hashes = chosen.Where(k => k != HashKind.Crc32).ToDictionary(k => k, k => IncrementalHash.CreateHash(k switch
        {
            HashKind.Md5 => HashAlgorithmName.MD5,
            HashKind.Sha1 => HashAlgorithmName.SHA1,
            HashKind.Sha256 => HashAlgorithmName.SHA256,
            _ => HashAlgorithmName.SHA512
        }));
        // CRC32 starts from all ones and is inverted at the end.
        var crc = 0xFFFFFFFFu;
        var clock = Stopwatch.StartNew();
        try
        {
            // FileShare.ReadWrite lets the file be hashed while another program has it open for
            // writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, BufferSize, FileOptions.SequentialScan);
            result.Size = stream.Length;
            var buffer = new byte[BufferSize];
            long done = 0;
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Checked once per chunk, so a cancel takes effect within one 1 MiB read. The
                // exception is not in the catch filter, so it leaves the method after finally
                // disposes the hashes.
                token.ThrowIfCancellationRequested();
                foreach (var hash in hashes.Values)
                    hash.AppendData(buffer, 0, read);
                if (chosen.Contains(HashKind.Crc32))
                    for (var i = 0; i < read; i++)
                        crc = CrcTable[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
                done += read;
                // Example: a 3 MiB file reports 1/3, 2/3 and then 1, while an empty file reads
                // nothing and reports no progress.
                progress?.Invoke(result.Size > 0 ? (double)done / result.Size : 1);
            }

            foreach (var kind in chosen)
            {
                // Convert.ToHexString writes upper case, so the digest is lowered to match
                // NormalizeExpected.
                var hex = kind == HashKind.Crc32
                    ? (~crc).ToString("x8")
                    : Convert.ToHexString(hashes[kind].GetHashAndReset()).ToLowerInvariant();
                result.Digests.Add((DisplayName(kind), hex));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            result.Error = ex.Message;
        }
        finally
        {
            foreach (var hash in hashes.Values)
                hash.Dispose();
            // Elapsed is recorded even when reading failed.
            result.Elapsed = clock.Elapsed;
        }
        return result;
    }
}
