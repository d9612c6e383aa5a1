namespace NorraTia.Services;

/// <summary>How NorraTia names itself to web services.</summary>
internal static class App
{
    internal const string HttpUserAgentHeader = "User-Agent";
    /// <summary>
    /// Keeps three parts of the version only, e.g. "NorraTia/1.4.2".
    /// </summary>
    internal static string HttpUserAgent => "NorraTia/" + UpdateChecker.CurrentVersion.ToString(3);
}
