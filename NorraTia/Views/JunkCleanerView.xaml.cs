using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NorraTia.App.Controls;
using NorraTia.App.Infrastructure;
using NorraTia.Services;

namespace NorraTia.App.Views;

/// <summary>
/// Scans the temp and cache locations <see cref="JunkCleanerService"/> knows about and deletes whatever is ticked.
/// </summary>
/// <remarks>
/// The scan is read-only and can recompute at any time. Cleaning is a single pressed action with a confirmation listing
/// how much will be freed — deleted files are removed outright, not moved to the Recycle Bin.
/// </remarks>
public partial class JunkCleanerView : SectionView
{
    /// <summary>Keyed by the check row, rather than a field on the service record, so the record stays untouched.</summary>
    private readonly Dictionary<CheckItem, long> _sizes = new();

    /// <summary>
    /// Each row is built from a service category and keeps it in Tag; categories start ticked
    /// according to their DefaultOn flag.
    /// </summary>
    public JunkCleanerView()
    {
        InitializeComponent();

        List.SetItems(JunkCleanerService.GetCategories(), category => new CheckItem
        {
            Group = "Junk",
            Name = category.Name,
            Description = category.Description,
            Tag = category,
            IsChecked = category.DefaultOn
        });

        // Ticking or unticking a row only re-sums the sizes from the last scan. It never measures
        // again.
        List.SelectionChanged += (_, _) => UpdateSelectedTotal();
    }

    protected override void OnFirstShown() => Scan();

    /// <summary>Bulk actions share the worker's busy latch through this.</summary>
    protected override void OnBusyChanged(bool busy)
    {
        ScanButton.IsEnabled = !busy;
        // With no scan results there is nothing to clean. Once a scan finishes, it sets this
        // button from the total instead.
        CleanButton.IsEnabled = !busy && _sizes.Count > 0;
    }

    private void Scan_Click(object sender, RoutedEventArgs e) => Scan();

    /// <summary>
    /// clearLog is false when this runs after cleaning, so the per-category results stay above the
    /// new scan.
    /// </summary>
    private async void Scan(bool clearLog = true)
    {
        if (clearLog) Log.Clear(); // kept after an action, so its results stay readable
        Log.WriteHeading("Measuring junk");

        var rows = List.AllItems.ToList();
        // Cleared before the worker starts, so rows that were not measured count as unknown rather
        // than keeping an old figure.
        _sizes.Clear();
        foreach (var row in rows) row.SetStatus("…", MetricState.Neutral);

        Progress.Value = 0;
        Progress.Maximum = rows.Count;

        await RunAsync("Measuring junk", token =>
        {
            var done = 0;
            foreach (var row in rows)
            {
                token.ThrowIfCancellationRequested();

                var size = JunkCleanerService.GetSize(row.TagAs<JunkCategory>());
                // Writes happen on the worker, while UpdateSelectedTotal reads on the UI thread as
                // ticks change. Both sides lock on the dictionary.
                lock (_sizes)
                {
                    _sizes[row] = size;
                }

                done++;
                // The loop keeps changing `done`, so each UI update captures its own copy. Without
                // it, a queued update could show a later count.
                var current = done;
                OnUi(() =>
                {
                    Progress.Value = current;
                    // Above 100 MiB (104,857,600 bytes) a row shows as Bad, any smaller non-zero
                    // size as Warn, and zero as Good.
                    row.SetStatus(size > 0 ? Format.Bytes(size) : "Empty",
                        size > 100L * 1024 * 1024 ? MetricState.Bad : size > 0 ? MetricState.Warn : MetricState.Good);
                });
            }
        });

        // Runs after the worker has finished, so the dictionary is no longer being written.
        var total = _sizes.Values.Sum();
        TotalText.Text = Format.Bytes(total);
        TotalCaption.Text = total > 0
            ? $"can be freed across {Format.Count(_sizes.Count(s => s.Value > 0), "location")}"
            : "Nothing to clean — your PC is already tidy.";

        Progress.Value = 0;
        UpdateSelectedTotal();

        Log.Success($"Scan complete. {Format.Bytes(total)} of junk found.");
        foreach (var pair in _sizes.Where(p => p.Value > 0).OrderByDescending(p => p.Value))
            Log.Muted($"  {pair.Key.Name}: {Format.Bytes(pair.Value)}");

        CleanButton.IsEnabled = total > 0;
    }

    private void UpdateSelectedTotal()
    {
        long selected = 0;
        foreach (var row in List.CheckedItems)
        {
            lock (_sizes) { if (_sizes.TryGetValue(row, out var size)) selected += size; } // the scan may still be filling it
        }

        SelectedText.Text = _sizes.Count == 0 ? "" : $"{Format.Bytes(selected)} selected for cleaning";
    }

    private async void Clean_Click(object sender, RoutedEventArgs e)
    {
        // Taken before any awaits, so ticking rows during the clean doesn't change what gets
        // deleted.
        var selected = List.CheckedItems.ToList();
        if (selected.Count == 0)
        {
            Prompt.Info("Tick at least one category to clean.", "NorraTia");
            return;
        }

        // The estimate comes from the last scan, so the amount actually freed can differ from it.
        long expected = selected.Sum(r => _sizes.TryGetValue(r, out var size) ? size : 0);
        if (!Prompt.ConfirmDestructive(
                $"Delete junk from {Format.Count(selected.Count, "category")}?\n\n" +
                $"About {Format.Bytes(expected)} will be freed. Files are deleted, not moved to the Recycle Bin.",
                "Clean junk files"))
        {
            return;
        }

        Log.WriteHeading("Cleaning");

        long freed = 0;

        await RunAsync("Cleaning junk", token =>
        {
            foreach (var row in selected)
            {
                token.ThrowIfCancellationRequested();
                var category = row.TagAs<JunkCategory>();

                Log.Write(category.Name);
                try
                {
                    var result = JunkCleanerService.Clean(category, Log.Sink);
                    // Adds only the sizes reported by categories that completed. Failed ones add
                    // nothing.
                    freed += result;
                    Log.Success($"  Freed {Format.Bytes(result)}");
                }
                catch (System.Exception ex)
                {
                    // One category failing — usually a file still open — shouldn't abandon the rest.
                    Log.Error($"  {ex.Message}");
                }
            }
        });

        Log.WriteHeading("Done");
        Log.Write($"Freed {Format.Bytes(freed)}.");
        SetStatus($"Freed {Format.Bytes(freed)}");

        // Measures again, so the sizes and totals reflect what is left on disk.
        Scan(clearLog: false);
    }
}
