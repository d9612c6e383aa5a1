using System;
using System.Diagnostics;
using System.Windows;
using NorraTia.App.Infrastructure;

namespace NorraTia.App.Dialogs;

public partial class UpdateWindow : Window
{
    private readonly UpdateInfo _info;

    /// <summary>True when the user asked to be let off this particular release.</summary>
    public bool Skipped => SkipCheck.IsChecked == true;

    public UpdateWindow(UpdateInfo info, Version current)
    {
        InitializeComponent();
        SourceInitialized += (s, e) => WindowBackdrop.UpdateFrameTheme(this, ThemeManager.IsDark);
        _info = info;
        VersionText.Text = $"You have {Trim(current)}. NorraTia {info.LatestVersion} has been published.";
        DetailText.Text = Describe(info);
    }

    private static string Trim(Version? v) => v == null ? "an older version" : v.ToString(3);

    private static string Describe(UpdateInfo info)
    {
        string flavour = PortableMode.IsPortable
            ? "You are running the portable build, so the download page's portable copy is the one to take."
            : "";
        // The result is empty when the build is not portable and the size is unknown (0).
        if (info.SizeBytes > 0)
        {
            string size = Format.Bytes(info.SizeBytes);
            // A space goes between sentences only when the portable sentence is present.
            flavour = (flavour.Length > 0 ? flavour + " " : "") + $"The installer is about {size}.";
        }
        return flavour;
    }

    // The browser does the download rather than this process. A file arriving from a page and being
    // run by the same app has to earn trust from somewhere; the browser's download prompt and
    // SmartScreen are that place, and they know how to ask in the usual shape.
    private void Download_Click(object sender, RoutedEventArgs e)
    {
        string url = _info.PreferredUrl;
        // Only absolute http or https addresses go to the shell. With UseShellExecute, a file path
        // or another scheme would be launched as whatever it names.
        if (string.IsNullOrEmpty(url) ||
            !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            Prompt.Error("NorraTia could not work out where to send you. Visit updates.example/download.php to get the latest version.");
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Prompt.Error($"Could not open your browser.\n\n{ex.Message}\n\nThe download is at {url}");
        }
        // This closes as true even when the browser failed to open. The error has already shown
        // the address.
        DialogResult = true;
    }

    private void Later_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
