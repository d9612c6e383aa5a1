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
    /// <summary>
    /// The list order is the navigation list order. Ids are the keys for Find and for the main
    /// window's view cache, both case-insensitive, so they must stay unique ignoring case. Icon
    /// holds a glyph code point in IconFont, and several entries may share a glyph. Create is
    /// deferred, so no view is built until its screen is first opened, and the main window calls it
    /// at most once per id. Title and Description are shown in the header whenever that screen is
    /// opened. The settings id is a plain string, so a rename also changes what any caller passes
    /// to Navigate.
    /// </summary>
    public static IReadOnlyList<NavEntry> All { get; } = new List<NavEntry>
    {
        new("dashboard", "\uE80F", "Dashboard", "Your PC at a glance: health score, what needs attention and a one-click tune-up.", () => new DashboardView()),
        new("wizard", "\uE945", "One-click tune-up", "Clean junk, browser caches and stale registry entries, then audit security and score the PC, in one go.", () => new WizardView()),
        new("health", "\uE95E", "Health score", "Ten quick checks of updates, protection, drives and system files, scored out of 100.", () => new HealthView()),
        new("security", "\uEA18", "Security", "Check activation, firewall, antivirus, UAC, Secure Boot and BitLocker, and see what listens on the network.", () => new SecurityView()),
        new("hardware", "\uE950", "Hardware", "Processor, memory, drives, graphics and network adapters, with each drive's SMART health.", () => new HardwareView()),
        new("system-report", "\uE8A5", "System report", "Put Windows, hardware, drives, security, drivers and recent crashes into one HTML report.", () => new SystemReportView()),
        new("bsod", "\uE7BA", "Crashes", "See the blue screens and unexpected restarts Windows recorded, and what caused them.", () => new BsodView()),
        new("drivers", "\uE772", "Drivers", "Spot drivers in trouble, and back up, restore or reinstall them.", () => new DriverView()),
        new("disk-space", "\uEDA2", "Disk space", "See which folders and files take up the most room on each drive.", () => new DiskSpaceView()),
        new("battery", "\uE83F", "Battery and power", "Battery wear, power plans, fast startup, hibernation and Windows' power reports.", () => new BatteryView()),
        new("junk-cleaner", "\uE74D", "Junk cleaner", "Find and delete temporary files, update leftovers, crash dumps and caches.", () => new JunkCleanerView()),
        new("browser-cleaner", "\uE774", "Browser cleaner", "Clear caches, cookies and history from the browsers you use.", () => new BrowserCleanerView()),
        new("disk-optimizer", "\uEC4A", "Disk optimizer", "Analyze fragmentation, TRIM solid-state drives and defragment hard disks.", () => new DiskOptimizerView()),
        new("fast-find", "\uE721", "Fast find", "Find any file or folder on your drives by name, as you type.", () => new FastFindView()),
        new("file-shredder", "\uE75C", "File shredder", "Overwrite files before deleting them so they cannot be recovered.", () => new FileShredderView()),
        new("file-unlocker", "\uE785", "File unlocker", "Find what holds a file or folder open and let it go.", () => new FileUnlockerView()),
        new("uninstaller", "\uE7B8", "Uninstaller", "Remove programs, then sweep away the files and registry entries they leave behind.", () => new UninstallerView()),
        new("debloater", "\uE71D", "Debloater", "Remove the apps that came preinstalled and you never use.", () => new DebloaterView()),
        new("default-programs", "\uE7AC", "Default programs", "Snapshot and restore which programs open your media files and web links.", () => new DefaultProgramsView()),
        new("font-manager", "\uE8D2", "Fonts", "See every installed font, preview and install new ones, clear out the rest.", () => new FontManagerView()),
        new("repair-tools", "\uE90F", "Repair tools", "One-step fixes for disk, network, security and system files, with a restore point first.", () => new RepairToolsView()),
        new("update-repair", "\uE777", "Windows Update repair", "Get a stuck Windows Update downloading and installing again.", () => new UpdateRepairView()),
        new("service-repair", "\uE912", "Service repair", "Put Windows services back to their known-good start types.", () => new ServiceRepairView()),
        new("shell-repair", "\uEC50", "Shell repair", "Fix icons, thumbnails, folder views, the taskbar and Explorer itself.", () => new ShellRepairView()),
        new("network", "\uE968", "Network", "Test the connection and repair DNS, the network stack, the proxy and the firewall.", () => new NetworkView()),
        new("network-sharing", "\uE72D", "Network sharing", "See what this PC shares and switch the parts of network sharing off.", () => new NetworkSharingView()),
        new("scheduled-maintenance", "\uE823", "Scheduled maintenance", "Let NorraTia tidy up on its own, daily or weekly, and see how the last runs went.", () => new ScheduledMaintenanceView()),
        new("performance", "\uEC4A", "Performance", "Turn off visual effects, background services and throttling that slow Windows down.", () => new PerformanceView()),
        new("privacy", "\uE72E", "Privacy", "Switch off telemetry, the advertising ID and the other ways Windows reports on you.", () => new PrivacyView()),
        new("cpu-affinity", "\uE9F5", "CPU affinity", "Pick the cores and priority a program runs with, and keep them each time it starts.", () => new CpuAffinityView()),
        new("checksum", "\uE928", "Checksums", "Work out CRC32, MD5 and SHA checksums and check a download against the published one.", () => new ChecksumView()),
        new("virustotal", "\uEBE8", "VirusTotal", "Ask VirusTotal what dozens of antivirus engines make of a file.", () => new VirusTotalView()),
        new("settings", "\uE713", "Settings", "Theme, start-up, license, updates and where NorraTia keeps its files.", () => new SettingsView()),
    };

    /// <summary>The entry with this id, or null when there is none.</summary>
    public static NavEntry? Find(string id) =>
        All.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
}
