/*
 * Runs the VirusTotal client end to end against the local stub server: lookups of unknown files,
 * uploads of small and large files, and a rejected key. xUnit makes a new instance per test, so
 * the constructor forces portable mode and stores the stub's key before each test. Dispose then
 * clears the key, restores the earlier portable flag and deletes the temporary folder. A GUID or
 * random whitespace makes each file unique per run, so its hash is unknown to the service at
 * first. The expected engine counts and verdicts are the ones the stub returns.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using NorraTia.Services;

namespace NorraTia.Tests;

/// <summary>
/// The VirusTotal client through the stand-in of stubs/ (www.virustotal.com behind HTTPS_PROXY, .ci/run starts
/// it). The API key comes from VirusTotalKeyStore as in the app: portable mode is switched on, as there is no
/// registry here, so it is virustotal.ini beside the test assembly.
/// </summary>
[Collection("Environment")]
public sealed class VirusTotalTests : IDisposable
{
    /// <summary>
    /// The private static flag is read and written by reflection; it is shared by the whole
    /// process, hence the "Environment" collection.
    /// </summary>
    private static readonly FieldInfo PortableField =
        typeof(PortableMode).GetField("_isPortable", BindingFlags.NonPublic | BindingFlags.Static)!;
    /// <summary>
    /// The flag is captured before the constructor changes it, so Dispose can put back whatever
    /// value it had.
    /// </summary>
    private readonly object? _wasPortable = PortableField.GetValue(null);
    /// <summary>
    /// Each test instance gets a fresh temporary folder, which Dispose deletes with its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("norratia-virustotal-").FullName;

    // The EICAR test string, in two halves so that virus scanners leave this source file alone.
    private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

    public VirusTotalTests()
    {
        PortableField.SetValue(null, true);
        // An unset variable gives an empty key, but the tests are skipped in that case.
        VirusTotalKeyStore.Write(Environment.GetEnvironmentVariable("NORRATIA_STUB_VIRUSTOTAL_KEY") ?? "");
    }

    public void Dispose()
    {
        // Clear runs while portable mode is still on, so it clears the same store that Write used.
        VirusTotalKeyStore.Clear();
        PortableField.SetValue(null, _wasPortable);
        Directory.Delete(_dir, true);
    }

    private string Write(string name, byte[] data)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>The EICAR test file, made new for each run by the trailing whitespace its definition allows.</summary>
    private static byte[] EicarFile() =>
        Encoding.ASCII.GetBytes(Eicar + string.Concat(Enumerable.Range(0, 50).Select(_ => " \t\r\n"[RandomNumberGenerator.GetInt32(4)])));

    private static void AssertScanned(VirusTotalResult result)
    {
        Assert.Null(result.Error);
        Assert.True(result.Found);
        Assert.NotNull(result.LastAnalysis);
        // Every detection must name its engine.
        Assert.DoesNotContain(result.Detections, d => string.IsNullOrWhiteSpace(d.Engine));
    }

    [StandInFact]
    public async Task Unknown_files_are_not_found_then_uploaded_scanned_and_found_with_their_verdict()
    {
        // The GUID makes the text, and so its hash, new on every run.
        var clean = Write("notes.txt", Encoding.UTF8.GetBytes("Shopping list " + Guid.NewGuid() + "\r\nbread, milk, tea\r\n"));
        var eicar = Write("eicar.com", EicarFile());
        foreach (var path in new[] { clean, eicar })
        {
            // Before any upload, both files must be unknown and return no error.
            var unknown = await VirusTotalService.LookupAsync(path);
            Assert.Null(unknown.Error);
            Assert.False(unknown.Found);
        }

        // Uploads run concurrently, and Task.WhenAll keeps input order, so index 0 is the clean
        // file and index 1 the EICAR file.
        var uploads = await Task.WhenAll(new[] { clean, eicar }.Select(p => VirusTotalService.UploadAsync(p, null, CancellationToken.None)));
        // A lookup after the upload must give the same verdict that the upload returned.
        var lookups = await Task.WhenAll(new[] { clean, eicar }.Select(p => VirusTotalService.LookupAsync(p)));

        foreach (var result in new[] { uploads[0], lookups[0] })
        {
            AssertScanned(result);
            // There are three engines in total, and none of them flags the clean file.
            Assert.Equal((0, 0, 3), (result.Malicious, result.Suspicious, result.Undetected));
            Assert.Empty(result.Detections);
        }
        foreach (var result in new[] { uploads[1], lookups[1] })
        {
            AssertScanned(result);
            // Two of the three engines flag the EICAR file, and they are listed in this order.
            Assert.Equal((2, 0, 1), (result.Malicious, result.Suspicious, result.Undetected));
            Assert.Equal(new[] { ("StandIn-EICAR", "EICAR-Test-File (not a virus)"), ("StandIn-Embedded", "Test.EICAR") },
                         result.Detections.Select(d => (d.Engine, d.Result)));
        }
    }

    [StandInFact]
    public async Task Files_over_32_MB_go_through_an_upload_url()
    {
        // 33 << 20 = 34,603,008 bytes (33 MiB), just over the 32 MB limit named in the test.
        var data = new byte[33 << 20];
        // The GUID line and the EICAR string go into the last 200 bytes and the rest stays zero,
        // so the test string is not at the start of the file.
        Encoding.ASCII.GetBytes(Guid.NewGuid() + "\n" + Eicar).CopyTo(data, data.Length - 200);
        var large = Write("disk.img", data);

        var result = await VirusTotalService.UploadAsync(large, null, CancellationToken.None);

        AssertScanned(result);
        // Only the second engine from the small-file test reports this file.
        Assert.Equal(new[] { ("StandIn-Embedded", "Test.EICAR") }, result.Detections.Select(d => (d.Engine, d.Result)));
    }

    [StandInFact]
    public async Task A_key_the_service_does_not_know_is_reported_as_rejected()
    {
        // This overwrites the key the constructor stored; Dispose clears it afterwards.
        VirusTotalKeyStore.Write("not-a-key-the-service-gave-out");

        var result = await VirusTotalService.LookupAsync(Write("notes.txt", Encoding.UTF8.GetBytes("hello")));

        Assert.False(result.Found);
        // A rejected key comes back as an error message on the result, not as an exception.
        Assert.Contains("key was rejected", result.Error);
    }

    /// <summary>Runs only where the stand-in of stubs/ is started (.ci/run does that).</summary>
    private sealed class StandInFactAttribute : FactAttribute
    {
        public StandInFactAttribute()
        {
            // Same gate as the update tests, except that the third variable checked is the key
            // rather than the feed file.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("HTTPS_PROXY")) ||
                string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SSL_CERT_FILE")) ||
                string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NORRATIA_STUB_VIRUSTOTAL_KEY")))
                Skip = "The VirusTotal stand-in is not running (start stubs/NorraTia.Stubs, see README).";
        }
    }
}
