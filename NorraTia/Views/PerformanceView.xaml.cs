/*
 * Lists performance tweaks as grouped check items, reads each tweak's current state, and lets the
 * user apply the checked tweaks or revert all of them. Scan copies the rows, queries
 * PerformanceService.GetState for each one inside RunAsync, then sets status text, check marks and
 * a summary. Apply and Restore both run their per-tweak calls inside RunAsync and count successes
 * and failures. Both end with Scan(clearLog: false), so the action's log stays visible above the
 * new scan. OnBusyChanged turns off all three buttons while work runs.
 */
using System.Windows;
using NorraTia.App.Controls;
using NorraTia.App.Infrastructure;
using NorraTia.Services;

namespace NorraTia.App.Views;

public partial class PerformanceView : SectionView
{
    public PerformanceView()
    {
        InitializeComponent();
        BuildList();
    }

    protected override void OnFirstShown() => Scan();

    protected override void OnBusyChanged(bool busy)
    {
        ScanButton.IsEnabled = !busy;
        ApplyButton.IsEnabled = !busy;
        RestoreButton.IsEnabled = !busy;
    }

    private void BuildList()
    {
        // A tweak flagged ShowWarning gets a warning sign after its name. The tweak itself is kept
        // in Tag and read back with TagAs.
        List.SetItems(PerformanceTweaks.GetAll(), tweak => new CheckItem
        {
            Group = tweak.Category,
            Name = tweak.Name + (tweak.ShowWarning ? "  ⚠" : ""),
            Description = tweak.Description,
            Tag = tweak,
        });
    }

    private void Scan_Click(object sender, RoutedEventArgs e) => Scan();

    private async void Scan(bool clearLog = true)
    {
        if (clearLog) Log.Clear(); // kept after an action, so its results stay readable
        Log.WriteHeading("Scanning performance tweaks");

        // The rows are copied to a list before the work starts, so the query loop and the later
        // status pass see the same set.
        var rows = List.AllItems.ToList();
        var states = new Dictionary<CheckItem, SettingState>();
        await RunAsync("Scanning performance tweaks", token =>
        {
            foreach (var row in rows)
            {
                token.ThrowIfCancellationRequested();
                // Each state is stored by its row. If the loop stops early, through cancellation
                // or an exception from GetState, the remaining rows get no entry.
                states[row] = PerformanceService.GetState(row.TagAs<PerfTweak>());
            }
        });

        var optimized = 0;
        var defaults = 0;
        var unknown = 0;
        foreach (var row in rows)
        {
            // A row without a stored state is treated as Unknown.
            var state = states.TryGetValue(row, out var value) ? value : SettingState.Unknown;
            switch (state)
            {
                case SettingState.Good:
                    row.SetStatus("Optimized", MetricState.Good);
                    row.IsChecked = false;
                    optimized++;
                    break;
                case SettingState.Bad:
                    row.SetStatus("Default", MetricState.Warning);
                    // Only rows at the Windows default are pre-checked, so a plain Apply after a
                    // scan targets exactly those; unreadable rows stay unchecked.
                    row.IsChecked = true;
                    defaults++;
                    break;
                default:
                    row.SetStatus("Not checked", MetricState.Neutral);
                    row.IsChecked = false;
                    unknown++;
                    break;
            }
        }

        // For example, 6 Good, 3 Bad and 1 Unknown give "6 optimized · 3 at default · 1
        // unreadable". The last part is left out when no row is unknown.
        SummaryText.Text = $"{optimized} optimized · {defaults} at default" + (unknown > 0 ? $" · {unknown} unreadable" : "");
        Log.Success($"Scan complete: {optimized} optimized, {defaults} at Windows default" +
                    (unknown > 0 ? $", {unknown} that cannot be read back" : "") + ".");
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        var selected = List.CheckedItems.ToList();
        if (selected.Count == 0)
        {
            Prompt.Info("Select at least one tweak to apply.");
            return;
        }

        // Settings that carry a risk get their own confirmation before anything runs.
        var approved = new List<CheckItem>();
        var declined = 0;
        // Every warning prompt is shown before RunAsync starts, so the user answers all of them up
        // front. Declining one drops only that tweak.
        foreach (var row in selected)
        {
            var tweak = row.TagAs<PerfTweak>();
            if (tweak.ShowWarning && !Prompt.ConfirmDestructive($"{tweak.WarningText}\n\nApply this tweak anyway?", tweak.Name))
            {
                declined++;
                continue;
            }

            approved.Add(row);
        }

        if (approved.Count == 0)
        {
            Log.Warn("Nothing applied — every selected tweak was declined.");
            return;
        }

        Log.WriteHeading($"Applying {Format.Count(approved.Count, "tweak")}");
        if (declined > 0)
        {
            Log.Muted($"{declined} tweak(s) declined at the warning prompt.");
        }

        var success = 0;
        var failed = 0;
        await RunAsync("Applying performance tweaks", token =>
        {
            foreach (var row in approved)
            {
                token.ThrowIfCancellationRequested();
                var tweak = row.TagAs<PerfTweak>();
                // A failing tweak is logged and counted, and the loop goes on to the next one.
                try
                {
                    PerformanceService.Optimize(tweak, line => Log.Muted($"    {line}"));
                    Log.Success($"  {tweak.Name}");
                    success++;
                }
                catch (Exception ex)
                {
                    Log.Error($"  {tweak.Name}: {ex.Message}");
                    failed++;
                }
            }
        });

        // The success and failure counts are written inside the RunAsync work and read only after
        // it has been awaited.
        Log.Write($"Applied {success} tweak(s){(failed > 0 ? $", {failed} failed" : "")}.");
        Log.Muted("Some tweaks only take effect after a restart.");
        Scan(clearLog: false);
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (!Prompt.ConfirmDestructive(
                "Reset every performance tweak to the Windows default?\n\n" +
                "This reverts all optimizations NorraTia can apply, including ones you applied in an earlier session.",
                "Restore Windows defaults"))
        {
            return;
        }

        // Restore reverts every listed tweak, checked or not.
        var rows = List.AllItems.ToList();
        Log.WriteHeading("Restoring Windows defaults");
        var success = 0;
        var failed = 0;
        await RunAsync("Restoring performance defaults", token =>
        {
            foreach (var row in rows)
            {
                token.ThrowIfCancellationRequested();
                var tweak = row.TagAs<PerfTweak>();
                try
                {
                    PerformanceService.Revert(tweak, line => Log.Muted($"    {line}"));
                    Log.Success($"  {tweak.Name}");
                    success++;
                }
                catch (Exception ex)
                {
                    Log.Error($"  {tweak.Name}: {ex.Message}");
                    failed++;
                }
            }
        });

        Log.Write($"Restored {success} tweak(s){(failed > 0 ? $", {failed} failed" : "")}.");
        Scan(clearLog: false);
    }
}
