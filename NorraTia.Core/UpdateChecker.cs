/*
 * Downloads a small version feed and compares its advertised latest version with the running
 * assembly's version. FetchAsync gets the text and hands it to Parse. Parse extracts fields with
 * regular expressions (StringValue, and Block for the nested setup and portable sections) rather
 * than a full JSON parser. TryParseVersion, Normalize and IsNewer bring versions to four
 * non-negative parts so they can be compared. CheckInterval is exposed for callers that schedule
 * checks.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia
{
    /// <summary>
    /// Queries the NorraTia release feed (version.php) and compares it with the
    /// version this build is running.
    /// </summary>
    public static class UpdateChecker
    {
        const string Url = "https://updates.example/api/version.php";
        public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);
        /// <summary>
        /// When this timeout is hit, the exception is caught in FetchAsync and null is returned.
        /// </summary>
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(8);

        /// <summary>Running assembly version, normalized as x.x.x.x.</summary>
        public static Version CurrentVersion
        {
            get
            {
                try
                {
                    // The entry assembly can be null in some hosts, so the executing assembly is
                    // the fallback.
                    Version v = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
                    if (v != null) return Normalize(v);
                }
                catch { }
                // A zero version makes any valid feed version count as newer.
                return new Version(0, 0, 0, 0);
            }
        }

        /// <summary>Fetches the feed; null on any failure (no net / blocked / bad data).</summary>
        public static async Task<UpdateInfo> FetchAsync(CancellationToken token = default(CancellationToken))
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = Timeout;
                    // Cancellation, timeouts and HTTP errors all end in the catch below, so the
                    // caller gets null just as it would for bad data.
                    string body = await client.GetStringAsync(Url, token);
                    return Parse(body);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Parses the feed.</summary>
        public static UpdateInfo Parse(string body)
        {
            if (string.IsNullOrEmpty(body)) return null;
            // Only "latest" is required; every other field may come back null.
            string latest = StringValue(body, "latest");
            if (string.IsNullOrEmpty(latest)) return null;

            UpdateInfo info = new UpdateInfo();
            info.LatestVersion = latest;
            info.DownloadPage = StringValue(body, "download_page");

            // The url and sha256 keys are searched only inside their named block, so the setup and
            // portable URLs don't mix. If size_bytes is missing or not a number, SizeBytes keeps
            // its default.
            string setupBlock = Block(body, "setup");
            string portableBlock = Block(body, "portable");
            info.SetupUrl = StringValue(setupBlock, "url");
            info.PortableUrl = StringValue(portableBlock, "url");
            info.Sha256 = StringValue(setupBlock, "sha256");

            long size;
            if (long.TryParse(StringValue(setupBlock, "size_bytes"), out size)) info.SizeBytes = size;
            return info;
        }

        /// <summary>Returns the contents of the { ... } block named by key.</summary>
        static string Block(string text, string key)
        {
            if (string.IsNullOrEmpty(text)) return null;
            // Matches "key", an optional ':' or '=', then the text between '{' and the first '}'.
            // Nested braces therefore end the block early. For example, "setup": {"url": "a"}
            // yields "url": "a".
            Match m = Regex.Match(text, "\"" + key + @"""\s*[:=]?\s*\{([^}]*)\}");
            if (!m.Success) return null;
            return m.Groups[1].Value;
        }

        /// <summary>Reads the value stored under key.</summary>
        static string StringValue(string text, string key)
        {
            if (string.IsNullOrEmpty(text)) return null;
            // The value must be quoted. The lazy match stops at the next quote, and the first
            // occurrence anywhere in the text wins. For example, "latest": "1.2.3" yields 1.2.3,
            // while an unquoted number does not match.
            Match m = Regex.Match(text, "\"" + key + @"""\s*[:=]\s*""(.*?)""");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>True only when text is a valid x.y.z(.w) version.</summary>
        public static bool TryParseVersion(string text, out Version version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            Version parsed;
            // Version.TryParse needs two to four numeric parts, so "1" or "v1.2" fail here.
            if (!Version.TryParse(text.Trim(), out parsed)) return false;
            version = Normalize(parsed);
            return true;
        }

        static Version Normalize(Version v)
        {
            int m = Math.Max(0, v.Major), n = Math.Max(0, v.Minor), b = Math.Max(0, v.Build), r = Math.Max(0, v.Revision);
            return new Version(m, n, b, r);
        }

        public static bool IsNewer(string candidate, Version current)
        {
            Version c;
            if (!TryParseVersion(candidate, out c)) return false;
            if (current == null) return false;
            return c > Normalize(current);
        }
    }
}
