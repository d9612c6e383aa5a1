using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NorraTia.App.Views;

namespace NorraTia.App.Navigation;

/// <summary>One screen of the main window: its id, its glyph in IconFont, its name and what it opens.</summary>
public sealed record NavEntry(string Id, string Icon, string Title, string Description, Func<FrameworkElement> Create);

/// <summary>Every screen the main window can show, in the order of its navigation list.</summary>
public static class NavCatalog
{
    public static IReadOnlyList<NavEntry> All { get; } = new List<NavEntry>
    {
        new("security", "\uEA18", "Security", "Check activation, firewall, antivirus, UAC, Secure Boot and BitLocker, and see what listens on the network.", () => new SecurityView()),
        new("default-programs", "\uE7AC", "Default programs", "Snapshot and restore which programs open your media files and web links.", () => new DefaultProgramsView()),
        new("performance", "\uEC4A", "Performance", "Turn off visual effects, background services and throttling that slow Windows down.", () => new PerformanceView()),
        new("privacy", "\uE72E", "Privacy", "Switch off telemetry, the advertising ID and the other ways Windows reports on you.", () => new PrivacyView()),
        new("checksum", "\uE928", "Checksums", "Work out CRC32, MD5 and SHA checksums and check a download against the published one.", () => new ChecksumView()),
        new("virustotal", "\uEBE8", "VirusTotal", "Ask VirusTotal what dozens of antivirus engines make of a file.", () => new VirusTotalView()),
    };

    /// <summary>The entry with this id, or null when there is none.</summary>
    public static NavEntry? Find(string id) =>
        All.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
}
