// The VirusTotal v3 API stand-in (host www.virustotal.com), for the VirusTotal screen and its tests.
// It answers the calls NorraTia's VirusTotalService makes, in the shape of the real API:
//   GET  /api/v3/files/{sha256}      the file's report, or 404 NotFoundError when it was never uploaded
//   POST /api/v3/files               multipart field "file", up to 32 MB -> {"data": {"type": "analysis", "id": ...}}
//   GET  /api/v3/files/upload_url    {"data": "<one-time upload URL on this host>"}, for files up to 650 MB
//   POST /_ah/upload/{token}/        that upload URL, same form and answer as POST /api/v3/files
//   GET  /api/v3/analyses/{id}       "queued" while the engines run, then "completed" with stats and results
// Every call needs the x-apikey header with the key made at start (NORRATIA_STUB_VIRUSTOTAL_KEY in stub.env);
// any other key gets 401 WrongCredentialsError. Reports are kept in memory by SHA-256 while the stand-in runs.
// Its engines are real checks run on the uploaded bytes; nothing is looked up or made up:
//   StandIn-EICAR      the EICAR anti-virus test file as its specification defines it        -> malicious
//   StandIn-Embedded   the EICAR test string anywhere in the file, or in a file in a ZIP     -> malicious
//   StandIn-Script     PowerShell that downloads and runs code, or runs an encoded command   -> suspicious
//   StandIn-PE         a Windows executable packed with UPX                                  -> suspicious
// An engine that finds nothing reports "undetected"; StandIn-PE reports "type-unsupported" for other files.

using System.Buffers.Text;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

sealed class VirusTotalStandIn
{
    const string Origin = "https://www.virustotal.com";
    const long DirectUploadLimit = 32L << 20;
    const long UploadUrlLimit = 650L << 20;

    // The EICAR test string, in two halves so that virus scanners leave this source file alone.
    static readonly byte[] Eicar = Encoding.ASCII.GetBytes(@"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");

    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    readonly object _lock = new();
    readonly Dictionary<string, JsonObject> _files = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Analysis> _analyses = new();
    readonly HashSet<string> _uploadTokens = new();

    /// <summary>The one API key this stand-in accepts.</summary>
    public string ApiKey { get; } = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    sealed record Analysis(string Sha256, string Md5, string Sha1, long Size, long Date, Task<JsonObject> Results);

    public Response Handle(Request request)
    {
        if (!request.Headers.TryGetValue("x-apikey", out var key))
            return Error(401, "AuthenticationRequiredError", "X-Apikey header is missing");
        if (key != ApiKey)
            return Error(401, "WrongCredentialsError", "Wrong API key");

        const string files = "/api/v3/files", analyses = "/api/v3/analyses/", upload = "/_ah/upload/";
        var path = request.Path;
        if (request.Method == "GET" && path == files + "/upload_url")
        {
            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
            lock (_lock)
                _uploadTokens.Add(token);
            return Json(200, new JsonObject { ["data"] = Origin + upload + token + "/" });
        }
        if (request.Method == "GET" && path.StartsWith(files + "/"))
        {
            lock (_lock)
                return _files.TryGetValue(path[(files.Length + 1)..], out var file)
                    ? Json(200, new JsonObject { ["data"] = file.DeepClone() })
                    : Error(404, "NotFoundError", $"File \"{path[(files.Length + 1)..]}\" not found");
        }
        if (request.Method == "POST" && path == files)
            return Upload(request, DirectUploadLimit);
        if (request.Method == "POST" && path.StartsWith(upload))
        {
            lock (_lock)
                if (!_uploadTokens.Remove(path[upload.Length..].TrimEnd('/')))
                    return Error(404, "NotFoundError", "Upload URL not found or already used");
            return Upload(request, UploadUrlLimit);
        }
        if (request.Method == "GET" && path.StartsWith(analyses))
        {
            Analysis? analysis;
            lock (_lock)
                _analyses.TryGetValue(path[analyses.Length..], out analysis);
            return analysis == null
                ? Error(404, "NotFoundError", $"Analysis \"{path[analyses.Length..]}\" not found")
                : Json(200, AnalysisObject(path[analyses.Length..], analysis));
        }
        return Error(404, "NotFoundError", "Resource not found");
    }

    Response Upload(Request request, long limit)
    {
        if (FilePart(request) is not { } part)
            return Error(400, "BadRequestError", "No file in the form field \"file\"");
        var (name, bytes) = part;
        if (bytes.Length > limit)
            return Error(413, "BadRequestError", $"The file is larger than {limit >> 20} MB");

        var sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes));
        var date = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var md5 = Convert.ToHexStringLower(MD5.HashData(bytes));
        var sha1 = Convert.ToHexStringLower(SHA1.HashData(bytes));
        var id = Base64Url.EncodeToString(Encoding.ASCII.GetBytes(md5 + ":" + date));
        var analysis = new Analysis(sha256, md5, sha1, bytes.Length, date,
            Task.Run(() =>
            {
                var results = Scan(bytes);
                // The file's report is stored before the analysis reads as completed.
                lock (_lock)
                    _files[sha256] = new JsonObject
                    {
                        ["type"] = "file",
                        ["id"] = sha256,
                        ["links"] = new JsonObject { ["self"] = Origin + "/api/v3/files/" + sha256 },
                        ["attributes"] = new JsonObject
                        {
                            ["sha256"] = sha256,
                            ["md5"] = md5,
                            ["sha1"] = sha1,
                            ["size"] = bytes.Length,
                            ["meaningful_name"] = name,
                            ["last_analysis_date"] = date,
                            ["last_analysis_stats"] = Stats(results),
                            ["last_analysis_results"] = results.DeepClone(),
                        },
                    };
                return results;
            }));
        lock (_lock)
            _analyses[id] = analysis;
        return Json(200, new JsonObject
        {
            ["data"] = new JsonObject
            {
                ["type"] = "analysis",
                ["id"] = id,
                ["links"] = new JsonObject { ["self"] = Origin + "/api/v3/analyses/" + id },
            },
        });
    }

    static JsonObject AnalysisObject(string id, Analysis analysis)
    {
        var done = analysis.Results.IsCompletedSuccessfully;
        var results = done ? (JsonObject)analysis.Results.Result.DeepClone() : new JsonObject();
        return new JsonObject
        {
            ["data"] = new JsonObject
            {
                ["type"] = "analysis",
                ["id"] = id,
                ["attributes"] = new JsonObject
                {
                    ["date"] = analysis.Date,
                    ["status"] = done ? "completed" : "queued",
                    ["stats"] = Stats(results),
                    ["results"] = results,
                },
            },
            ["meta"] = new JsonObject
            {
                ["file_info"] = new JsonObject
                {
                    ["sha256"] = analysis.Sha256,
                    ["md5"] = analysis.Md5,
                    ["sha1"] = analysis.Sha1,
                    ["size"] = analysis.Size,
                },
            },
        };
    }

    static JsonObject Stats(JsonObject results)
    {
        var stats = new JsonObject();
        foreach (var category in new[] { "malicious", "suspicious", "undetected", "harmless", "timeout", "failure", "type-unsupported" })
            stats[category] = results.Count(r => (string?)r.Value!["category"] == category);
        return stats;
    }

    // ===== the engines ========================================================

    static JsonObject Scan(byte[] bytes)
    {
        var results = new JsonObject();
        void Add(string engine, string category, string? result) => results[engine] = new JsonObject
        {
            ["category"] = category,
            ["engine_name"] = engine,
            ["engine_version"] = "1.0",
            ["result"] = result,
            ["method"] = "blacklist",
            ["engine_update"] = DateTime.UtcNow.ToString("yyyyMMdd"),
        };

        var eicar = IsEicarFile(bytes);
        Add("StandIn-EICAR", eicar ? "malicious" : "undetected", eicar ? "EICAR-Test-File (not a virus)" : null);

        var embedded = bytes.AsSpan().IndexOf(Eicar) >= 0 || ZipEntries(bytes).Any(e => e.AsSpan().IndexOf(Eicar) >= 0);
        Add("StandIn-Embedded", embedded ? "malicious" : "undetected", embedded ? "Test.EICAR" : null);

        var script = ScriptVerdict(bytes);
        Add("StandIn-Script", script != null ? "suspicious" : "undetected", script);

        var sections = PeSectionNames(bytes);
        var packed = sections?.Any(s => s.StartsWith("UPX", StringComparison.Ordinal)) == true;
        Add("StandIn-PE", sections == null ? "type-unsupported" : packed ? "suspicious" : "undetected", packed ? "Packed.UPX" : null);
        return results;
    }

    /// <summary>The EICAR test file: the 68-byte string first, then only whitespace (space, tab, CR, LF,
    /// Ctrl-Z), 128 bytes at most.</summary>
    static bool IsEicarFile(byte[] bytes) =>
        bytes.Length <= 128 && bytes.AsSpan().StartsWith(Eicar)
        && bytes.AsSpan(Eicar.Length).IndexOfAnyExcept(" \t\r\n\x1a"u8) < 0;

    /// <summary>The contents of the files in a ZIP archive (up to 16 MB each); none when it is not one.</summary>
    static List<byte[]> ZipEntries(byte[] bytes)
    {
        var entries = new List<byte[]>();
        if (!bytes.AsSpan().StartsWith("PK\x03\x04"u8))
            return entries;
        try
        {
            using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
            foreach (var entry in zip.Entries.Where(e => e.Length <= 16L << 20))
            {
                using var data = new MemoryStream();
                using (var stream = entry.Open())
                    stream.CopyTo(data);
                entries.Add(data.ToArray());
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException) { }
        return entries;
    }

    /// <summary>The detection for a PowerShell downloader or encoded command in a text file, else null.</summary>
    static string? ScriptVerdict(byte[] bytes)
    {
        if (bytes.AsSpan(0, Math.Min(bytes.Length, 8000)).IndexOf((byte)0) >= 0)
            return null;
        var text = Encoding.UTF8.GetString(bytes);
        if (Regex.IsMatch(text, @"\b(DownloadString|DownloadFile|DownloadData|Invoke-WebRequest|iwr|Invoke-RestMethod|irm|Start-BitsTransfer)\b", RegexOptions.IgnoreCase)
            && Regex.IsMatch(text, @"\b(iex|Invoke-Expression|Start-Process)\b", RegexOptions.IgnoreCase))
            return "PowerShell.Downloader";
        if (Regex.IsMatch(text, @"powershell(\.exe)?\b[^\r\n]*\s-e(nc\w*)?\s+[A-Za-z0-9+/]{40,}={0,2}", RegexOptions.IgnoreCase))
            return "PowerShell.EncodedCommand";
        return null;
    }

    /// <summary>The section names of a PE file (MZ header, PE signature, COFF section table), or null
    /// when the bytes are not one.</summary>
    static List<string>? PeSectionNames(byte[] bytes)
    {
        if (bytes.Length < 0x40 || bytes[0] != 'M' || bytes[1] != 'Z')
            return null;
        int pe = BitConverter.ToInt32(bytes, 0x3C);
        if (pe < 0x40 || pe > bytes.Length - 24 || !bytes.AsSpan(pe).StartsWith("PE\0\0"u8))
            return null;
        int count = BitConverter.ToUInt16(bytes, pe + 6);
        int table = pe + 24 + BitConverter.ToUInt16(bytes, pe + 20);
        var names = new List<string>();
        for (int i = 0; i < count && table + (i + 1) * 40 <= bytes.Length; i++)
            names.Add(Encoding.ASCII.GetString(bytes, table + i * 40, 8).TrimEnd('\0'));
        return names;
    }

    // ===== HTTP ===============================================================

    /// <summary>The file name and bytes of the form field "file" of a multipart/form-data body.</summary>
    static (string Name, byte[] Data)? FilePart(Request request)
    {
        if (!request.Headers.TryGetValue("Content-Type", out var type))
            return null;
        var boundary = Regex.Match(type, @"boundary=""?(?<b>[^"";]+)""?");
        if (!boundary.Success)
            return null;
        var delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary.Groups["b"].Value);
        var body = request.Body.AsSpan();
        int at = body.IndexOf(delimiter.AsSpan(2));
        while (at >= 0)
        {
            int start = at + delimiter.Length - 2;
            if (body[start..].StartsWith("--"u8))
                break;
            start += 2;
            int headEnd = body[start..].IndexOf("\r\n\r\n"u8);
            if (headEnd < 0)
                break;
            var head = Encoding.UTF8.GetString(body.Slice(start, headEnd));
            int dataStart = start + headEnd + 4;
            int length = body[dataStart..].IndexOf(delimiter);
            if (length < 0)
                break;
            var field = Regex.Match(head, @";\s*name=""?(?<n>[^"";\r\n]+)");
            if (field.Groups["n"].Value == "file")
            {
                var file = Regex.Match(head, @";\s*filename=""?(?<f>[^"";\r\n]+)");
                return (file.Success ? file.Groups["f"].Value : "file", body.Slice(dataStart, length).ToArray());
            }
            at = dataStart + length + 2;
        }
        return null;
    }

    static Response Json(int status, JsonNode node) =>
        new(status, "application/json", Encoding.UTF8.GetBytes(node.ToJsonString(Indented)));

    static Response Error(int status, string code, string message) =>
        Json(status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });
}
