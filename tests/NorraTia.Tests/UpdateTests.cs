/*
 * Tests the update checker's feed parsing and version comparison on fixed strings. When the local
 * stub server's environment variables are set, it also tests a real fetch. The fetch test swaps
 * the stub's feed file for a generated one and restores the original afterwards.
 */
namespace NorraTia.Tests;

public class UpdateTests
{
    /// <summary>
    /// Builds the JSON feed with only the latest version varying; size_bytes is written as a JSON
    /// string, so Parse must read a number out of a string.
    /// </summary>
    private static string Feed(string latest) =>
        "{\n" +
        $"  \"latest\": \"{latest}\",\n" +
        "  \"download_page\": \"https://updates.example/download.php\",\n" +
        "  \"setup\": {\"url\": \"https://updates.example/files/NorraTia-Setup.exe\", \"sha256\": \"9f86d081884c7d65\", \"size_bytes\": \"48234496\"},\n" +
        "  \"portable\": {\"url\": \"https://updates.example/files/NorraTia-Portable.zip\"}\n" +
        "}\n";

    [Fact]
    public void Parse_reads_every_field_of_the_json_feed()
    {
        var info = UpdateChecker.Parse(Feed("2.1.0"));

        Assert.NotNull(info);
        Assert.Equal("2.1.0", info.LatestVersion);
        Assert.Equal("https://updates.example/download.php", info.DownloadPage);
        Assert.Equal("https://updates.example/files/NorraTia-Setup.exe", info.SetupUrl);
        Assert.Equal("https://updates.example/files/NorraTia-Portable.zip", info.PortableUrl);
        Assert.Equal("9f86d081884c7d65", info.Sha256);
        Assert.Equal(48234496, info.SizeBytes);

        // Text that is not JSON yields null rather than an exception.
        Assert.Null(UpdateChecker.Parse("<html>Service unavailable</html>"));
    }

    [Fact]
    public void IsNewer_compares_whole_versions_and_rejects_what_is_not_one()
    {
        var current = new Version(1, 2, 3);
        // Versions are compared by component, not as text: 10 > 2 in the minor part, so 1.10.0 is
        // newer.
        Assert.True(UpdateChecker.IsNewer("1.10.0", current));
        Assert.True(UpdateChecker.IsNewer("1.2.3.1", current));
        Assert.False(UpdateChecker.IsNewer("1.2.3", current));
        // 1.2 lacks the build part, so it ranks below 1.2.3.
        Assert.False(UpdateChecker.IsNewer("1.2", current));
        // A string that does not parse as a version is not treated as newer.
        Assert.False(UpdateChecker.IsNewer("v2", current));
    }

    [StandInFact]
    public async Task FetchAsync_reads_the_published_feed_through_the_stand_in()
    {
        var feed = Environment.GetEnvironmentVariable("NORRATIA_STUB_FEED")!;
        // The original feed is read first so the finally block can restore it, leaving the stub's
        // feed as it was for later tests.
        var before = File.ReadAllText(feed);
        try
        {
            File.WriteAllText(feed, Feed("9.8.7"));
            var info = await UpdateChecker.FetchAsync();

            Assert.NotNull(info);
            Assert.Equal("9.8.7", info.LatestVersion);
            Assert.Equal("https://updates.example/files/NorraTia-Setup.exe", info.SetupUrl);
        }
        finally
        {
            File.WriteAllText(feed, before);
        }
    }

    /// <summary>Runs only where the stand-in of stubs/ is started (.ci/run does that).</summary>
    private sealed class StandInFactAttribute : FactAttribute
    {
        public StandInFactAttribute()
        {
            // Setting Skip makes xUnit report the test as skipped instead of running it; all three
            // variables must be set and non-empty.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("HTTPS_PROXY")) ||
                string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SSL_CERT_FILE")) ||
                string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NORRATIA_STUB_FEED")))
                Skip = "The update stand-in is not running (start stubs/NorraTia.Stubs, see README).";
        }
    }
}
