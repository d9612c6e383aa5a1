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
        new("file-unlocker", "\uE785", "File unlocker", "Find what holds a file or folder open and let it go.", () => new FileUnlockerView()),
        new("uninstaller", "\uE74D", "Uninstaller", "Remove programs, then sweep away the files and registry entries they leave behind.", () => new UninstallerView()),
        new("debloater", "\uE71D", "Debloater", "Remove the apps that came preinstalled and you never use.", () => new DebloaterView()),
        new("default-programs", "\uE7AC", "Default programs", "Snapshot and restore which programs open your media files and web links.", () => new DefaultProgramsView()),
        new("font-manager", "\uE8D2", "Fonts", "See every installed font, preview and install new ones, clear out the rest.", () => new FontManagerView()),
    };

    /// <summary>The entry with this id, or null when there is none.</summary>
    public static NavEntry? Find(string id) =>
        All.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
}
