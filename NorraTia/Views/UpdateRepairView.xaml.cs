/*
 * Shows Windows Update health as a set of metric tiles and offers repair actions backed by
 * UpdateRepairService. The constructor places six tiles in MetricsHost and builds the action
 * tiles. Diagnose fills the tiles from an UpdateDiagnostics read. Run wraps each repair in a log
 * heading and RunAsync, then diagnoses again so the tiles reflect the repair's effect.
 * ResetPolicies asks before removing policy settings. FixAll_Click chains every repair inside one
 * Run after a single confirmation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NorraTia.App.Controls;
using NorraTia.App.Infrastructure;
using NorraTia.Services;

namespace NorraTia.App.Views;

public partial class UpdateRepairView : SectionView
{
    /// <summary>
    /// The tiles are kept as fields so Diagnose can update each one in place on every refresh
    /// instead of rebuilding the panel.
    /// </summary>
    private readonly MetricTile _windows = new() { Label = "Windows" };
    private readonly MetricTile _lastUpdate = new() { Label = "Last update" };
    private readonly MetricTile _updateService = new() { Label = "Update service" };
    private readonly MetricTile _bits = new() { Label = "BITS service" };
    private readonly MetricTile _space = new() { Label = "Free space" };
    private readonly MetricTile _reboot = new() { Label = "Pending restart" };

    public UpdateRepairView()
    {
        InitializeComponent();
        // The array order is the order in which the tiles appear in MetricsHost.
        foreach (var m in new[] { _windows, _lastUpdate, _updateService, _bits, _space, _reboot })
        {
            m.Margin = new Thickness(0, 0, 10, 10);
            m.Width = 196;
            MetricsHost.Children.Add(m);
        }
        BuildActions();
    }

    /// <summary>
    /// The first diagnosis runs when the section is first displayed; Refresh_Click repeats it
    /// later.
    /// </summary>
    protected override void OnFirstShown() => Diagnose();

    protected override void OnBusyChanged(bool busy)
    {
        RefreshButton.IsEnabled = !busy;
        FixAllButton.IsEnabled = !busy;
        // The action tiles follow the same busy state, so a second repair cannot be started from
        // them while one is running.
        SetTilesEnabled(ActionsHost, !busy);
    }

    private void BuildActions()
    {
        // Each action tile is built from an icon glyph, a title, a description and the action to
        // run; most actions call Run directly with a label and a service method.
        AddTile(ActionsHost, "\uE72C", "Reset update components",
            "Stops the update services and renames SoftwareDistribution and catroot2.",
            () => Run("Resetting update components", UpdateRepairService.ResetComponents), 268);
        AddTile(ActionsHost, "\uE74D", "Clear the update cache",
            "Deletes partially downloaded updates that are stuck.",
            () => Run("Clearing the update cache", UpdateRepairService.ClearCache), 268);
        AddTile(ActionsHost, "\uE895", "Re-register update components",
            "Repairs broken COM registrations behind error 0x80070422 and friends.",
            () => Run("Re-registering update components", UpdateRepairService.ReregisterDlls), 268);
        AddTile(ActionsHost, "\uE896", "Repair BITS",
            "Restores the transfer service's permissions and start type.",
            () => Run("Repairing BITS", UpdateRepairService.RepairBits), 268);
        // This tile goes through ResetPolicies so the user confirms before the policy keys are
        // removed.
        AddTile(ActionsHost, "\uE713", "Reset update policies",
            "Removes group-policy keys that block or defer updates.",
            ResetPolicies, 268);
        AddTile(ActionsHost, "\uE777", "Check for updates now",
            "Forces a detection pass and opens Windows Update.",
            () => Run("Forcing update detection", UpdateRepairService.ForceDetection), 268);
        AddTile(ActionsHost, "\uE9D9", "Run the troubleshooter",
            "Opens the built-in Windows Update troubleshooter.",
            () => Run("Launching the troubleshooter", UpdateRepairService.LaunchTroubleshooter), 268);
        AddTile(ActionsHost, "\uE7B8", "Repair the recovery environment",
            "Re-enables WinRE, which some updates need in order to install.",
            () => Run("Repairing WinRE", UpdateRepairService.RepairWinRe), 268);
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Diagnose();

    private async void Diagnose()
    {
        // The Windows tile is not marked pending because it is filled straight away from OsInfo,
        // without waiting on the background read.
        foreach (var m in new[] { _lastUpdate, _updateService, _bits, _space, _reboot })
            m.SetPending();
        _windows.Set(OsInfo.DisplayVersion, MetricState.Neutral, "Build " + OsInfo.BuildNumber);

        UpdateDiagnostics? d = null;
        await RunAsync("Checking Windows Update", _ => d = UpdateRepairService.Diagnose());
        // If the read assigned no diagnostics, the other five tiles stay in their pending state.
        if (d is null) return;

        if (d.LastSuccessfulUpdate is { } last)
        {
            // Days are truncated, so 45.9 days shows "45 days ago" and is a Warning; under 30 days
            // is Good, 30 to 60 Warning, and over 60 Bad; exactly 1 uses the singular "day".
            var days = (int)(System.DateTime.Now - last).TotalDays;
            _lastUpdate.Set(days + (days == 1 ? " day ago" : " days ago"),
                days < 30 ? MetricState.Good : days <= 60 ? MetricState.Warning : MetricState.Bad,
                last.ToString("d MMM yyyy"));
        }
        else
        {
            _lastUpdate.Set("Unknown", MetricState.Warning, "No install history recorded");
        }

        // Only the exact status text "Running" counts as Good; any other status shows as a
        // Warning.
        _updateService.Set(d.UpdateServiceStatus,
            d.UpdateServiceStatus == "Running" ? MetricState.Good : MetricState.Warning);
        _bits.Set(d.BitsServiceStatus,
            d.BitsServiceStatus == "Running" ? MetricState.Good : MetricState.Warning);

        // Bytes are converted to GiB for the thresholds: more than 10 is Good, 5 to 10 is a
        // Warning, and below 5, for example 4.5, is Bad.
        var gb = d.FreeSpaceOnSystemDrive / 1024.0 / 1024 / 1024;
        _space.Set(Format.Bytes(d.FreeSpaceOnSystemDrive),
            gb > 10 ? MetricState.Good : gb >= 5 ? MetricState.Warning : MetricState.Bad,
            "on the system drive");

        // The tile's detail line appears only when a restart is pending; otherwise null is passed.
        _reboot.Set(d.RebootPending ? "Yes" : "No",
            d.RebootPending ? MetricState.Warning : MetricState.Good,
            d.RebootPending ? "Restart to finish installing" : null);

        Log.WriteHeading("Windows Update status");
        Log.Write(OsInfo.FullVersionString);
        Log.Write($"Update service: {d.UpdateServiceStatus} · BITS: {d.BitsServiceStatus}");
        if (d.RebootPending) Log.Warn("A restart is pending — updates cannot finish until you restart.");
    }

    /// <summary>
    /// Every repair takes a logging callback, which is handed Log.Sink so its output appears under
    /// the heading; after it finishes, Diagnose refreshes the tiles. Callers cannot await this
    /// method, so it returns once the repair has started.
    /// </summary>
    private async void Run(string label, Action<Action<string>> work)
    {
        Log.WriteHeading(label);
        await RunAsync(label, _ => work(Log.Sink));
        Diagnose();
    }

    private void ResetPolicies()
    {
        if (!Prompt.Confirm(
            "Remove the Windows Update group-policy settings?\n\n" +
            "On a home PC these are usually left over from a tweaking tool. On a work PC " +
            "your IT department may re-apply them.",
            "Reset update policies"))
            return;
        Run("Resetting update policies", UpdateRepairService.ResetPolicies);
    }

    private void FixAll_Click(object sender, RoutedEventArgs e)
    {
        // The single confirmation covers every step below, including the policy reset, which here
        // runs without its own prompt.
        if (!Prompt.ConfirmDestructive(
            "Run every Windows Update repair in sequence?\n\n" +
            "This resets the update components, clears the cache, re-registers the update " +
            "DLLs, repairs BITS and WinRE, then triggers a fresh check. It can take several minutes.",
            "Fix everything")) return;

        // Forced detection runs last so the new update check happens after all other repairs have
        // been applied.
        Run("Repairing Windows Update", log =>
        {
            UpdateRepairService.ResetComponents(log);
            UpdateRepairService.ClearCache(log);
            UpdateRepairService.ReregisterDlls(log);
            UpdateRepairService.RepairBits(log);
            UpdateRepairService.ResetPolicies(log);
            UpdateRepairService.RepairWinRe(log);
            UpdateRepairService.ForceDetection(log);
            // An empty line separates the repair output from the closing instruction.
            log("");
            log("All repairs finished. Restart Windows, then check for updates again.");
        });
    }
}
