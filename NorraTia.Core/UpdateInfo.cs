namespace NorraTia;

/// <summary>What the release feed says about the newest version.</summary>
public class UpdateInfo
{
    public string? LatestVersion { get; set; }
    public string? DownloadPage { get; set; }
    public string? SetupUrl { get; set; }
    public string? PortableUrl { get; set; }
    public string? Sha256 { get; set; }
    public long SizeBytes { get; set; }

    /// <summary>The download that fits this copy (portable or installed), else the download page.</summary>
    public string? PreferredUrl
    {
        get
        {
            string? url = PortableMode.IsPortable ? PortableUrl : SetupUrl;
            return string.IsNullOrEmpty(url) ? DownloadPage : url;
        }
    }
}
