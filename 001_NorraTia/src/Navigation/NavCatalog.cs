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
        new("bsod", "\uE7BA", "Crashes", "See the blue screens and unexpected restarts Windows recorded, and what caused them.", () => new BsodView()),
        new("drivers", "\uE772", "Drivers", "Spot drivers in trouble, and back up, restore or reinstall them.", () => new DriverView()),
        new("default-programs", "\uE7AC", "Default programs", "Snapshot and restore which programs open your media files and web links.", () => new DefaultProgramsView()),
        new("update-repair", "\uE777", "Windows Update repair", "Get a stuck Windows Update downloading and installing again.", () => new UpdateRepairView()),
        new("service-repair", "\uE912", "Service repair", "Put Windows services back to their known-good start types.", () => new ServiceRepairView()),
        new("shell-repair", "\uEC50", "Shell repair", "Fix icons, thumbnails, folder views, the taskbar and Explorer itself.", () => new ShellRepairView()),
        new("network", "\uE968", "Network", "Test the connection and repair DNS, the network stack, the proxy and the firewall.", () => new NetworkView()),
        new("network-sharing", "\uE72D", "Network sharing", "See what this PC shares and switch the parts of network sharing off.", () => new NetworkSharingView()),
    };

    /// <summary>The entry with this id, or null when there is none.</summary>
    public static NavEntry? Find(string id) =>
        All.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
}
