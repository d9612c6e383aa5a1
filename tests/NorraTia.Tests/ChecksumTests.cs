/*
 * Checks the file-hash service end to end. A real file on disk is hashed with several algorithms
 * in one call, then read failures, cancellation, and the handling of pasted checksums are tested.
 * Pasted checksums are cleaned and matched to an algorithm by their length. Each test instance
 * gets its own temp folder, made in the constructor and removed with its contents in Dispose, so
 * files from one test never meet another's.
 */
using NorraTia.Services;

namespace NorraTia.Tests;

public class ChecksumTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "norratia-checksum-" + Guid.NewGuid().ToString("N"));

    public ChecksumTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    // Bigger than the read buffer, so every digest has to carry over from one chunk to the next.
    private string MakeFile()
    {
        // 2 MiB plus 12345 bytes is 2,109,497 bytes, so the last chunk read is only partly full.
        // The 251-byte repeating pattern keeps the data from being uniform.
        var data = new byte[2 * 1024 * 1024 + 12345];
        for (var i = 0; i < data.Length; i++) data[i] = (byte)(i % 251);
        var path = Path.Combine(_dir, "sample.bin");
        File.WriteAllBytes(path, data);
        return path;
    }

    [Fact]
    public void Compute_gives_every_chosen_digest_from_one_read_with_progress()
    {
        var path = MakeFile();
        var progress = new List<double>();

        // The digests come back as (display name, lowercase hex) pairs in the order the kinds were
        // asked for. Progress is reported as the fraction of the file read so far.
        var result = FileHashService.Compute(path,
            [HashKind.Crc32, HashKind.Md5, HashKind.Sha1, HashKind.Sha256, HashKind.Sha512],
            CancellationToken.None, progress.Add);

        Assert.Null(result.Error);
        Assert.Equal("sample.bin", result.Name);
        Assert.Equal(2 * 1024 * 1024 + 12345, result.Size);
        Assert.Equal(new (string, string)[]
        {
            ("CRC32", "7e8e958b"),
            ("MD5", "5e8494367cab6e34f47b68d149cdff17"),
            ("SHA-1", "2224f5624c497cf3595bb2ad914f576f1f7c9d6e"),
            ("SHA-256", "2e5e321c61c38df2ec144156f2f70495fa0551a75f1d8cd234ffe54b01d11fba"),
            ("SHA-512", "0b705982ccb31e5302d54885886d9f105e8619dca1c038d38f980ba462b4c62af1ed0f3e8ac03bc3ffc12190a3ce34e7dff4009b73a30828d4c0ba572befec54"),
        }, result.Digests);
        // There must be at least three reports, they must never go backwards, and the last must be
        // exactly 1.0 once the whole file is read.
        Assert.True(progress.Count >= 3);
        Assert.Equal(progress.OrderBy(p => p), progress);
        Assert.Equal(1.0, progress[^1]);
    }

    [Fact]
    public void Compute_puts_read_errors_in_the_result_and_stops_when_cancelled()
    {
        // A missing file is not thrown as an exception: the result carries the error text and no
        // digests.
        var missing = FileHashService.Compute(Path.Combine(_dir, "gone.bin"), [HashKind.Sha256], CancellationToken.None, _ => { });
        Assert.NotNull(missing.Error);
        Assert.Empty(missing.Digests);

        using var cts = new CancellationTokenSource();
        cts.Cancel();
        // The token is cancelled before the call, so the read must stop at its first check.
        // ThrowsAny also accepts subclasses of OperationCanceledException.
        Assert.ThrowsAny<OperationCanceledException>(() =>
            FileHashService.Compute(MakeFile(), [HashKind.Md5], cts.Token, _ => { }));
    }

    [Fact]
    public void Pasted_checksum_is_normalised_and_its_kind_told_by_its_length()
    {
        // Spaces, a tab, a line break and uppercase letters must all be stripped or lowered. The
        // 64 hex digits at 4 bits each make 256 bits, hence SHA-256.
        var pasted = " 2E5E321C 61C38DF2\tEC144156F2F70495FA0551A75F1D8CD234FFE54B01D11FBA\r\n";
        var expected = FileHashService.NormalizeExpected(pasted);

        Assert.Equal("2e5e321c61c38df2ec144156f2f70495fa0551a75f1d8cd234ffe54b01d11fba", expected);
        Assert.Equal("", FileHashService.NormalizeExpected(null));
        Assert.Equal(HashKind.Sha256, FileHashService.KindForLength(expected));
        Assert.Equal(HashKind.Crc32, FileHashService.KindForLength("7e8e958b"));
        Assert.Equal(HashKind.Md5, FileHashService.KindForLength(new string('a', 32)));
        Assert.Equal(HashKind.Sha1, FileHashService.KindForLength(new string('a', 40)));
        Assert.Equal(HashKind.Sha512, FileHashService.KindForLength(new string('a', 128)));
        // The accepted lengths are 8, 32, 40, 64 and 128 hex digits. Any other length, such as 63,
        // gives null rather than a nearest guess.
        Assert.Null(FileHashService.KindForLength(new string('a', 63)));
        // The view compares by name, so a guessed kind must name the algorithm as the digests do.
        Assert.Equal("SHA-256", FileHashService.DisplayName(HashKind.Sha256));
    }
}
