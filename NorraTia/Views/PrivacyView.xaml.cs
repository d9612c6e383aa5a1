/*
 * Lists the privacy settings that PrivacyService reports as applicable, scans the state of each,
 * and lets the user apply the checked settings or restore all of them to defaults. Scan collects
 * the states inside RunAsync, then sets the status text and check marks. Apply exports the
 * affected registry keys before it changes anything. Both Apply and Restore end with
 * Scan(clearLog: false), which refreshes the statuses without wiping the log.
 */
using System.Windows;
using NorraTia.App.Controls;
using NorraTia.App.Infrastructure;
using NorraTia.Services;

namespace NorraTia.App.Views;

public partial class PrivacyView : SectionView
{
    public PrivacyView()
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
        // Only applicable settings become rows, and each row keeps its PrivacyItem in Tag.
        List.SetItems(PrivacyService.GetApplicable(), item => new CheckItem
        {
            Group = item.Category,
            Name = item.Name,
            Description = item.Description,
            Tag = item,
        });
    }

    private void Scan_Click(object sender, RoutedEventArgs e) => Scan();

    private async void Scan(bool clearLog = true)
    {
        if (clearLog) Log.Clear(); // kept after an action, so its results stay readable
        Log.WriteHeading("Scanning privacy settings");

        var rows = List.AllItems.ToList();
        var states = new Dictionary<CheckItem, SettingState>();
        await RunAsync("Scanning privacy settings", token =>
        {
            foreach (var row in rows)
            {
                token.ThrowIfCancellationRequested();
                // If the loop stops early, the remaining rows get no entry in states.
                states[row] = PrivacyService.GetState(row.TagAs<PrivacyItem>());
            }
        });

        var private_ = 0;
        var tracking = 0;
        var unknown = 0;
        foreach (var row in rows)
        {
            // A row with no stored state falls back to Unknown.
            var state = states.TryGetValue(row, out var value) ? value : SettingState.Unknown;
            switch (state)
            {
                case SettingState.Good:
                    row.SetStatus("Private", MetricState.Good);
                    row.IsChecked = false;
                    private_++;
                    break;
                case SettingState.Bad:
                    row.SetStatus("Tracking", MetricState.Bad);
                    row.IsChecked = true;
                    tracking++;
                    break;
                default:
                    row.SetStatus("Unknown", MetricState.Neutral);
                    // Unknown rows are pre-checked along with Tracking rows, so an Apply right
                    // after a scan targets both.
                    row.IsChecked = true;
                    unknown++;
                    break;
            }
        }

        // For example, 8 Private, 4 Tracking and 0 Unknown give "8 private · 4 tracking", with no
        // unknown part.
        SummaryText.Text = $"{private_} private · {tracking} tracking" + (unknown > 0 ? $" · {unknown} unknown" : "");
        Log.Success($"Scan complete: {private_} already private, {tracking} still tracking" +
                    (unknown > 0 ? $", {unknown} unknown" : "") + ".");
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        // The checked rows are turned into their PrivacyItem values up front, and both the backup
        // and the apply loop work on these items.
        var selected = List.CheckedItems.Select(r => r.TagAs<PrivacyItem>()).ToList();
        if (selected.Count == 0)
        {
            Prompt.Info("Select at least one setting to apply.");
            return;
        }

        Log.WriteHeading($"Applying {Format.Count(selected.Count, "privacy setting")}");

        var success = 0;
        var failed = 0;
        await RunAsync("Applying privacy settings", token =>
        {
            Log.Muted("Backing up affected registry keys...");
            // The keys for the whole selection are exported once, before the first setting is
            // applied.
            RegistryBackup.ExportKeys(PrivacyService.BackupPaths(selected), Log.Sink);

            foreach (var row in selected)
            {
                token.ThrowIfCancellationRequested();
                // Each setting is applied in its own try block, so a failure is logged and counted
                // without stopping the rest.
                try
                {
                    PrivacyService.Apply(row);
                    Log.Success($"  {row.Name}");
                    success++;
                }
                catch (Exception ex)
                {
                    Log.Error($"  {row.Name}: {ex.Message}");
                    failed++;
                }
            }
        });

        Log.Write($"Applied {success} setting(s){(failed > 0 ? $", {failed} failed" : "")}.");
        Scan(clearLog: false);
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (!Prompt.ConfirmDestructive(
                "Restore every privacy setting to the Windows default?\n\n" +
                "This re-enables telemetry, advertising ID, and the other tracking features NorraTia can turn off.",
                "Restore Windows defaults"))
        {
            return;
        }

        // Restore covers every row, checked or not, and takes no registry backup first.
        var rows = List.AllItems.ToList();
        Log.WriteHeading("Restoring Windows defaults");
        var success = 0;
        var failed = 0;
        await RunAsync("Restoring privacy defaults", token =>
        {
            foreach (var row in rows)
            {
                token.ThrowIfCancellationRequested();
                var item = row.TagAs<PrivacyItem>();
                try
                {
                    PrivacyService.Restore(item);
                    Log.Success($"  {item.Name}");
                    success++;
                }
                catch (Exception ex)
                {
                    Log.Error($"  {item.Name}: {ex.Message}");
                    failed++;
                }
            }
        });

        Log.Write($"Restored {success} setting(s){(failed > 0 ? $", {failed} failed" : "")}.");
        // The rescan keeps the restore log and shows which settings now report as tracking.
        Scan(clearLog: false);
    }
}
