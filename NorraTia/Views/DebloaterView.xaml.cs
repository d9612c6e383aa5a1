/*
 * Lists catalog apps as check rows that stay disabled until a scan finds them installed. Scan
 * fetches the installed AppX package list once in the background, checks each row against it, then
 * on return enables only installed rows, clears their checkmarks and sets their status. Remove
 * confirms the checked rows and removes them one by one, logging each result, then rescans without
 * clearing the log so the removal output stays visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NorraTia.App.Controls;
using NorraTia.App.Infrastructure;
using NorraTia.Services;

namespace NorraTia.App.Views;

public partial class DebloaterView : SectionView
{
    public DebloaterView()
    {
        InitializeComponent();
        BuildList();
    }

    protected override void OnFirstShown() => Scan();

    protected override void OnBusyChanged(bool busy)
    {
        ScanButton.IsEnabled = !busy;
        RemoveButton.IsEnabled = !busy;
    }

    private void BuildList()
    {
        // Rows start disabled, so nothing can be checked before a scan confirms the app is
        // present.
        List.SetItems(DebloaterApps.GetAll(), app => new CheckItem
        {
            Group = app.Category,
            Name = app.DisplayName,
            Description = app.IsAppx ? app.PackagePattern : "Desktop application",
            Tag = app,
            IsEnabled = false
        });
    }

    private void Scan_Click(object sender, RoutedEventArgs e) => Scan();

    private async void Scan(bool clearLog = true)
    {
        if (clearLog) Log.Clear(); // kept after an action, so its results stay readable
        Log.WriteHeading("Scanning installed packages");
        Log.Muted("Asking Windows for every AppX package on this machine...");

        // Rows are copied before the background work so it iterates a fixed list.
        var rows = List.AllItems.ToList();
        var installed = new Dictionary<CheckItem, bool>();

        await RunAsync("Scanning installed apps", token =>
        {
            // The package list is fetched once and passed to every IsInstalled call instead of
            // being queried per app.
            var packages = DebloatService.ListInstalledPackages();
            Log.Write($"Found {Format.Count(packages.Count, "package")} registered on this PC.");

            foreach (var row in rows)
            {
                token.ThrowIfCancellationRequested();
                installed[row] = DebloatService.IsInstalled(row.TagAs<AppInfo>(), packages);
            }
        });

        int present = 0;
        foreach (var row in rows)
        {
            // Rows the background loop didn't reach, for example after a cancellation, get false
            // and are shown as not present.
            installed.TryGetValue(row, out var isPresent);
            row.IsEnabled = isPresent;
            // Checkmarks are cleared on every scan, so a rescan after removal leaves nothing
            // selected.
            row.IsChecked = false;
            row.SetStatus(isPresent ? "Installed" : "Not present",
                isPresent ? MetricState.Warning : MetricState.Good);
            if (isPresent) present++;
        }

        List.Refresh();
        SummaryText.Text = $"{present} of {rows.Count} present";
        Log.Success($"Scan complete: {Format.Count(present, "removable app")} installed.");
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        var selected = List.CheckedItems.ToList();
        if (selected.Count == 0)
        {
            Prompt.Info("Select at least one app to remove.", "NorraTia");
            return;
        }

        // With 15 selected, the prompt lists 12 names followed by "…and 3 more".
        var names = string.Join("\n  • ", selected.Take(12).Select(r => r.Name));
        if (selected.Count > 12)
            names += $"\n  • …and {selected.Count - 12} more";

        if (!Prompt.ConfirmDestructive(
                $"Remove the following {Format.Count(selected.Count, "app")}?\n\n  • {names}",
                "Remove preinstalled apps"))
            return;

        Log.WriteHeading($"Removing {Format.Count(selected.Count, "app")}");

        int success = 0, failed = 0;
        await RunAsync("Removing apps", token =>
        {
            foreach (var row in selected)
            {
                token.ThrowIfCancellationRequested();
                var app = row.TagAs<AppInfo>()!;

                Log.Write($"Removing {app.DisplayName}...");
                // Each removal has its own try block, so one failure is logged and counted while
                // the remaining apps are still attempted.
                try
                {
                    DebloatService.Remove(app, line => Log.Muted("    " + line));
                    Log.Success($"  Removed {app.DisplayName}");
                    success++;
                }
                catch (Exception ex)
                {
                    Log.Error($"  {app.DisplayName}: {ex.Message}");
                    failed++;
                }
            }
        });

        Log.Write($"Removed {success} app(s)" + (failed > 0 ? $", {failed} failed" : "") + ".");
        Scan(clearLog: false);
    }
}
