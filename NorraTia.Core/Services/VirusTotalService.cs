/*
 * Checks a local file against VirusTotal by SHA-256 and can upload it and wait for the scan
 * verdict. LookupAsync hashes the file, fetches the file report and fills a VirusTotalResult from
 * the JSON through ParseStats. UploadAsync hashes and size-checks the file, gets a special upload
 * URL above 32 MiB, posts the file, then hands off to PollAnalysisAsync, which polls the analysis
 * and on completion reruns LookupAsync for the full report. Both entry points read the API key
 * from VirusTotalKeyStore on each call, report failures through result.Error and rethrow
 * cancellation of the caller's token.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace NorraTia.Services;

/// <summary>
/// VirusTotal v3 REST API client (API-key based). Files can be looked up
/// by hash, and flagged files can be submitted for analysis.
/// </summary>
public static class VirusTotalService
{
    /// <summary>
    /// The SHA-256 is appended after the trailing slash to form the report URL; UploadEndpoint is
    /// the same path without it and is the direct POST target.
    /// </summary>
    private const string FilesEndpoint = "https://www.virustotal.com/api/v3/files/";
    private const string UploadEndpoint = "https://www.virustotal.com/api/v3/files";
    private const string UploadUrlEndpoint = "https://www.virustotal.com/api/v3/files/upload_url";
    /// <summary>
    /// The analysis ID returned by the upload is appended here when polling.
    /// </summary>
    private const string AnalysesEndpoint = "https://www.virustotal.com/api/v3/analyses/";

    /// <summary>Hard size limit of the VirusTotal API for a file upload (650 MB).</summary>
    public const long MaxUploadBytes = 681574400L;

    /// <summary>Above this size a separate upload URL has to be requested first.</summary>
    private const long LargeFileThreshold = 32L << 20;

    /// <summary>
    /// The deadline is checked before each delay, so the last poll can finish somewhat after the
    /// ten minutes.
    /// </summary>
    private static readonly TimeSpan PollTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Serves the hash lookup, upload-URL and polling requests; 45 seconds bounds each one.
    /// </summary>
    private static readonly HttpClient Api = CreateClient(TimeSpan.FromSeconds(45));
    /// <summary>
    /// HttpClient.Timeout covers sending the whole request body, so uploads of up to 650 MB get
    /// their own client with a one-hour limit.
    /// </summary>
    private static readonly HttpClient UploadClient = CreateClient(TimeSpan.FromHours(1));

    private static HttpClient CreateClient(TimeSpan timeout) => new()
    {
        Timeout = timeout,
        DefaultRequestHeaders = { { App.HttpUserAgentHeader, App.HttpUserAgent } }
    };

    /// <summary>
    /// Reads the key store on every access, so a key saved in Settings takes effect without a
    /// restart.
    /// </summary>
    public static bool HasApiKey => !string.IsNullOrWhiteSpace(VirusTotalKeyStore.Read());

    /// <summary>SHA-256 of a file (streamed, so large files don't load into memory).</summary>
    public static string ComputeSha256(string path, CancellationToken token)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        var buffer = new byte[128 * 1024];
        int bytesRead;
        while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Cancellation is checked once per 128 KB chunk, so cancelling a large hash stops
            // within one read.
            token.ThrowIfCancellationRequested();
            sha.TransformBlock(buffer, 0, bytesRead, null, 0);
        }
        // Hash is only populated after this final call, which is why the null-forgiving operator
        // is used below.
        sha.TransformFinalBlock(buffer, 0, 0);
        // The 32 hash bytes become 64 lowercase hex characters, e.g. byte 0x0A becomes "0a".
        var sb = new StringBuilder(64);
        foreach (var b in sha.Hash!)
            sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>
    /// Looks up the verdict for a file by hash. Returns Found = false when
    /// VirusTotal has never analysed the file (canonical::NotFoundError).
    /// </summary>
    public static async Task<VirusTotalResult> LookupAsync(string path, CancellationToken token = default)
    {
        // FilePath is set first so every early return still identifies the file.
        var result = new VirusTotalResult { FilePath = path };
        var key = VirusTotalKeyStore.Read();
        if (string.IsNullOrWhiteSpace(key))
        {
            result.Error = "Enter your VirusTotal API key in Settings to enable VirusTotal checks.";
            return result;
        }

        try
        {
            // Hashing runs synchronously before the first await; cancellation propagates, while
            // other failures such as a missing or locked file become an Error.
            result.Sha256 = ComputeSha256(path, token);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            result.Error = $"Could not read the file: {ex.Message}";
            return result;
        }

        // The filtered catch below rethrows only when the caller's token fired; a cancellation
        // raised by the client's own 45-second timeout falls through and becomes an Error.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, FilesEndpoint + result.Sha256);
            req.Headers.Add("x-apikey", key);
            using var resp = await Api.SendAsync(req, token).ConfigureAwait(false);

            // A 404 means no report exists for this hash; it returns with Found false and no
            // Error, unlike a failed request.
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                result.Found = false;
                return result;
            }
            if (!resp.IsSuccessStatusCode)
            {
                result.Error = DescribeHttpError(resp.StatusCode);
                return result;
            }

            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Found is set only after parsing, so a parse exception leaves it false and goes to
            // the catch.
            ParseStats(result, json);
            result.Found = true;
            return result;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            result.Error = "VirusTotal lookup failed: " + ex.Message;
            return result;
        }
    }

    /// <summary>
    /// Uploads the file for a real scan and polls until the verdict is in.
    /// Uses POST /api/v3/files (≤32 MB) or a URL obtained from
    /// /api/v3/files/upload_url (larger), then polls the analysis.
    /// <paramref name="progress"/> gets short status updates for the UI.
    /// </summary>
    public static async Task<VirusTotalResult> UploadAsync(string path, Action<string>? progress,
        CancellationToken token)
    {
        var result = new VirusTotalResult { FilePath = path };
        var key = VirusTotalKeyStore.Read();
        if (string.IsNullOrWhiteSpace(key))
        {
            result.Error = "Enter your VirusTotal API key in Settings to enable VirusTotal checks.";
            return result;
        }

        long size;
        try
        {
            // The size is read first but checked only after hashing, so even an oversized file is
            // hashed before being rejected.
            size = new FileInfo(path).Length;
            progress?.Invoke("Hashing file…");
            result.Sha256 = ComputeSha256(path, token);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            result.Error = $"Could not read the file: {ex.Message}";
            return result;
        }
        if (size == 0)
        {
            result.Error = "Empty files can't be scanned.";
            return result;
        }
        if (size > MaxUploadBytes)
        {
            result.Error = $"File is {FormatBytes(size)} — the VirusTotal API only accepts files up to 650 MB.";
            return result;
        }

        try
        {
            // Nullable because GetUploadUrlAsync returns null when its response has no URL.
            string? uploadUrl = UploadEndpoint;
            // For example, a 40 MB file exceeds 33,554,432 bytes and needs a dedicated upload URL.
            if (size > LargeFileThreshold)
            {
                progress?.Invoke("Requesting a large-file upload URL…");
                uploadUrl = await GetUploadUrlAsync(key, token).ConfigureAwait(false);
                if (uploadUrl == null)
                {
                    result.Error = "Couldn't obtain a VirusTotal upload URL for this large file.";
                    return result;
                }
            }

            progress?.Invoke($"Uploading {FormatBytes(size)} to VirusTotal…");
            // Returns the analysis ID, or null after writing result.Error itself.
            var analysisId = await UploadFileAsync(uploadUrl, key, path, result, token).ConfigureAwait(false);
            if (analysisId == null)
            {
                // result.Error was set inside UploadFileAsync on failure
                return result;
            }

            // The same result object is passed on so FilePath and Sha256 carry into the polled
            // verdict.
            return await PollAnalysisAsync(analysisId, key, path, result, progress, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            result.Error = "VirusTotal upload failed: " + ex.Message;
            return result;
        }
    }

    /// <summary>
    /// A non-success status throws, which UploadAsync turns into "VirusTotal upload failed: …"; a
    /// successful body without a match yields null.
    /// </summary>
    private static async Task<string?> GetUploadUrlAsync(string key, CancellationToken token)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, UploadUrlEndpoint);
        req.Headers.Add("x-apikey", key);
        using var resp = await Api.SendAsync(req, token).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(DescribeHttpError(resp.StatusCode));

        var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        // Takes the first "data" string value in the body.
        var m = Regex.Match(json, @"""data""\s*:\s*""(?<url>[^""]+)""");
        if (!m.Success)
            return null;
        return m.Groups["url"].Value.Replace(@"\/", "/");
    }

    private static async Task<string?> UploadFileAsync(string uploadUrl, string key, string path,
        VirusTotalResult result, CancellationToken token)
    {
        // The file is streamed from disk rather than loaded; stream and form are disposed once the
        // response is read.
        using var stream = File.OpenRead(path);
        using var form = new MultipartFormDataContent();
        var fileContent = new StreamContent(stream, 128 * 1024);
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        form.Add(fileContent, "file", Path.GetFileName(path));

        using var req = new HttpRequestMessage(HttpMethod.Post, uploadUrl);
        req.Headers.Add("x-apikey", key);
        req.Content = form;
        using var resp = await UploadClient.SendAsync(req, token).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            result.Error = DescribeHttpError(resp.StatusCode);
            return null;
        }

        var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        // The first "id" string value in the response is taken as the analysis ID.
        var m = Regex.Match(json, @"""id""\s*:\s*""(?<id>[^""]+)""");
        if (!m.Success)
        {
            result.Error = "VirusTotal accepted the upload but didn't return an analysis ID.";
            return null;
        }
        return m.Groups["id"].Value;
    }

    private static async Task<VirusTotalResult> PollAnalysisAsync(string analysisId, string key, string path,
        VirusTotalResult result, Action<string>? progress, CancellationToken token)
    {
        progress?.Invoke("Waiting for the VirusTotal analysis…");
        var deadline = DateTime.UtcNow + PollTimeout;
        var attempt = 0;
        while (DateTime.UtcNow < deadline)
        {
            // The first wait is 5 seconds, then 20; within ten minutes that allows at most about
            // 31 polls, fewer when requests are slow.
            await Task.Delay(attempt == 0 ? TimeSpan.FromSeconds(5) : TimeSpan.FromSeconds(20), token).ConfigureAwait(false);
            attempt++;

            using var req = new HttpRequestMessage(HttpMethod.Get, AnalysesEndpoint + analysisId);
            req.Headers.Add("x-apikey", key);
            using var resp = await Api.SendAsync(req, token).ConfigureAwait(false);

            // A rate-limit reply doesn't end polling; the next pass waits the normal 20 seconds.
            if (resp.StatusCode == HttpStatusCode.TooManyRequests)
            {
                progress?.Invoke("VirusTotal rate limit — waiting…");
                continue;
            }
            if (!resp.IsSuccessStatusCode)
            {
                result.Error = DescribeHttpError(resp.StatusCode);
                return result;
            }

            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A failed match yields an empty value, which is treated like an analysis still in
            // progress.
            var status = Regex.Match(json, @"""status""\s*:\s*""(?<status>[a-z]+)""").Groups["status"].Value;

            if (status == "completed")
            {
                // LookupAsync rehashes the file and fetches the file report, which carries engine
                // names and last_analysis_date.
                var full = await LookupAsync(path, token).ConfigureAwait(false);
                if (full.Found && string.IsNullOrEmpty(full.Error))
                    return full;
                // Analysis completed but the file lookup still lacks stats — fall back to parsing the analysis payload itself.
                ParseStats(result, json); result.Found = true;
                return result;
            }

            // Any status other than "queued", including an empty one, shows the analysing message.
            progress?.Invoke(status == "queued" ? "Waiting for VirusTotal to pick up the file…" : "VirusTotal is analysing the file…");
        }

        result.Error = "Timed out waiting for the VirusTotal analysis to finish (10 min) — check the report later.";
        return result;
    }

    private static string DescribeHttpError(HttpStatusCode code) => code switch
    {
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "The VirusTotal API key was rejected — check it in Settings.",
        HttpStatusCode.TooManyRequests => "VirusTotal rate limit reached — try again in a minute.",
        HttpStatusCode.RequestEntityTooLarge => "The file is too large for the VirusTotal API (32–650 MB limits depend on the upload method).",
        _ => "VirusTotal request failed: HTTP " + (int)code + "."
    };

    /// <summary>
    /// Uses binary units and the current culture, e.g. 1536 gives "1.5 KB" and 681574400 gives
    /// "650.0 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1L << 30) return (bytes / 1024d / 1024 / 1024).ToString("F1") + " GB";
        if (bytes >= 1L << 20) return (bytes / 1024d / 1024).ToString("F1") + " MB";
        if (bytes >= 1L << 10) return (bytes / 1024d).ToString("F1") + " KB";
        return bytes + " B";
    }

    /// <summary>
    /// Each count is taken from the first matching key anywhere in the JSON; detections are
    /// appended to the existing list.
    /// </summary>
    private static void ParseStats(VirusTotalResult result, string json)
    {
        result.Malicious  = ReadStat(json, "malicious");
        result.Suspicious = ReadStat(json, "suspicious");
        result.Harmless   = ReadStat(json, "harmless");
        result.Undetected = ReadStat(json, "undetected");

        // last_analysis_date is a Unix timestamp (seconds, UTC).
        var m = Regex.Match(json, @"""last_analysis_date""\s*:\s*(?<epoch>\d+)");
        // The Unix seconds are converted to local time.
        if (m.Success && long.TryParse(m.Groups["epoch"].Value, out var epoch))
            result.LastAnalysis = DateTimeOffset.FromUnixTimeSeconds(epoch).LocalDateTime;

        // Detailed detections nest category+result inside an engine object:
        //   "SomeEngine": { ..., "category": "malicious",
        //                   "result": "Trojan.Generic.X"
        // — NOT directly adjacent (other keys like method/version can
        // appear in between). So match the engine name, then walk forward
        // to the next category/result pair accepting up to 200 chars of
        // arbitrary content between them (spanning multiple JSON lines).
        // analysis_stats only gives counts (no engine names), so the text
        // above is the only source of engine names.
        foreach (Match m2 in Regex.Matches(json,
            @"""(?<engine>[A-Za-z0-9 ()&./\-_+]{2,40})""\s*:\s*\{[^{}]*?""category""\s*:\s*""(?<category>malicious|suspicious)""[^{}]{0,200}?""result""\s*:\s*""(?<threat>[^""]*)"""))
        {
            // Engine names come from the key of the enclosing object, e.g. "SomeEngine": {
            // "category": "malicious", …, "result": "X" } adds ("SomeEngine", "X").
            result.Detections.Add((m2.Groups["engine"].Value, m2.Groups["threat"].Value));
        }
        // Second pass over category/result pairs: adds those whose engine isn't listed yet.
        foreach (Match m3 in Regex.Matches(json,
            @"""category""\s*:\s*""(?<category>malicious|suspicious)""[^{}]*?""engine_name""\s*:\s*""(?<engine>[^""]+)""[^{}]*?""result""\s*:\s*""(?<threat>[^""]*)"""))
        {
            // Entries carrying an engine_name field are added only when the first pass didn't
            // already list that engine, so the same engine isn't listed twice.
            var engine = m3.Groups["engine"].Value;
            if (!result.Detections.Any(d => d.Engine == engine))
                result.Detections.Add((engine, m3.Groups["threat"].Value));
        }
    }

    /// <summary>Reads the count that directly follows the given key (e.g. inside analysis_stats).</summary>
    private static int ReadStat(string json, string key)
    {
        // The first match wins, e.g. "malicious": 3 gives 3; a missing key or a number too large
        // for int gives 0. The key is inserted into the pattern as is, and callers pass plain
        // lowercase words.
        var m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*(?<n>\\d+)");
        return m.Success && int.TryParse(m.Groups["n"].Value, out var n) ? n : 0;
    }

    /// <summary>VirusTotal's direct (non-API) report page for a SHA-256.</summary>
    public static string ReportUrl(string sha256) =>
        "https://www.virustotal.com/gui/file/" + sha256;
}
