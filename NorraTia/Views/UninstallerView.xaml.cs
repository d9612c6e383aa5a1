/*
 * Lists installed programs in a searchable list, runs the selected program's own uninstaller, and
 * finds and removes what it left behind. Reload reads the programs through RunAsync into _all.
 * ApplyFilter narrows _all by the search text into ProgramList. UpdateButtons enables the
 * uninstall and leftover buttons only when a row is selected and the view is not busy.
 * Uninstall_Click runs the uninstaller, offers a leftover scan and then reloads the list.
 * ScanLeftovers lets the user pick leftovers in a review dialog, exports any affected registry
 * keys, and then deletes the picked items.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorraTia.App.Dialogs;
using NorraTia.App.Infrastructure;

namespace NorraTia.App.Views;

public partial class UninstallerView : SectionView
{
    /// <summary>
    /// Full, unfiltered rows from the last successful read; ApplyFilter always derives the visible
    /// list from this, and its count is the "of" total in CountText.
    /// </summary>
    private List<Row> _all = new();

    public UninstallerView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The installed-program list is read only once the section is first displayed, not when the
    /// view is constructed.
    /// </summary>
    protected override void OnFirstShown() => Reload();

    protected override void OnBusyChanged(bool busy)
    {
        RefreshButton.IsEnabled = !busy;
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        // Both buttons act on the selected program, so they share one condition and are rechecked
        // on selection, busy and filter changes.
        var any = Selected is not null && !IsBusy;
        UninstallButton.IsEnabled = any;
        LeftoverButton.IsEnabled = any;
    }

    private InstalledProgram? Selected =>
        (ProgramList.SelectedItem as Row)?.Program;

    private void ProgramList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateButtons();

    private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();

    private async void Reload()
    {
        // The list is assigned inside the work delegate; if the delegate never assigned it, the
        // early return keeps the current rows and log unchanged.
        List<InstalledProgram>? programs = null;
        await RunAsync("Reading installed programs", _ => programs = UninstallerUtils.GetInstalledPrograms());
        if (programs is null) return;

        _all = programs.Select(p => new Row { Program = p }).ToList();
        ApplyFilter();
        Log.WriteHeading("Installed programs");
        Log.Write($"{Format.Count(_all.Count, "program")} found.");
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void ApplyFilter()
    {
        // A blank or whitespace-only query shows every row; otherwise a row matches when the text
        // appears anywhere in its name or publisher, ignoring case, so "micro" matches a publisher
        // of "Microsoft Corporation"; a null name or publisher counts as empty.
        var q = SearchBox.Text;
        IEnumerable<Row> rows = _all;
        if (!string.IsNullOrWhiteSpace(q))
        {
            rows = rows.Where(r =>
                (r.DisplayName ?? "").IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0
                || (r.Publisher ?? "").IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0);
        }
        var list = rows.ToList();
        ProgramList.ItemsSource = list;
        // With 120 programs and 12 matches this shows "12 of 120"; when nothing is filtered out it
        // shows the plain program count instead.
        CountText.Text = list.Count == _all.Count ? Format.Count(_all.Count, "program") : $"{list.Count} of {_all.Count}";
        // Replacing ItemsSource can drop the selection, so the buttons are rechecked here.
        UpdateButtons();
    }

    private async void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        // The selected program is captured before any await so later steps still use it after the
        // list reloads.
        var program = Selected;
        if (program is null) return;
        if (!Prompt.Confirm(
            $"Uninstall {program.DisplayName}?\n\nThe program's own uninstaller runs and may ask its own questions.",
            "Uninstall")) return;

        Log.WriteHeading($"Uninstalling {program.DisplayName}");
        // Stays -1 if the work delegate never assigns it, and is then reported as a failing exit
        // code.
        var exitCode = -1;
        await RunAsync($"Uninstalling {program.DisplayName}",
            _ => exitCode = UninstallerUtils.RunUninstaller(program, Log.Sink));

        if (exitCode == 0) Log.Success("The uninstaller finished successfully.");
        else Log.Warn($"The uninstaller returned exit code {exitCode}.");

        if (Prompt.Confirm(
            $"Uninstall finished.\n\nScan for files and registry entries {program.DisplayName} left behind?",
            "Find leftovers"))
        {
            await ScanLeftovers(program);
        }
        // Reloading afterwards removes the uninstalled program from the list and reapplies the
        // current search.
        Reload();
    }

    private async void Leftovers_Click(object sender, RoutedEventArgs e)
    {
        var program = Selected;
        if (program is not null) await ScanLeftovers(program);
    }

    private async Task ScanLeftovers(InstalledProgram program)
    {
        Log.WriteHeading($"Scanning for leftovers from {program.DisplayName}");
        List<LeftoverItem>? leftovers = null;
        await RunAsync("Scanning for leftovers", _ => leftovers = UninstallerUtils.ScanForLeftovers(program, Log.Sink));

        // A scan that assigned no list is reported the same way as one that found nothing.
        if (leftovers is null || leftovers.Count == 0)
        {
            Log.Success("No leftovers found.");
            Prompt.Info("Nothing left behind — the uninstall was clean.", "NorraTia");
            return;
        }

        Log.Warn($"{Format.Count(leftovers.Count, "leftover item")} found.");
        var dlg = new LeftoverReviewWindow(program.DisplayName, leftovers) { Owner = Window.GetWindow(this) };
        // Closing or cancelling the review dialog leaves every leftover in place.
        if (dlg.ShowDialog() != true) return;

        var chosen = dlg.SelectedItems;
        if (chosen.Count == 0) return;

        await RunAsync("Removing leftovers", _ =>
        {
            // Registry deletion has no undo, so back the keys up first.
            Log.Muted("Backing up the registry before deleting...");
            // Registry paths are deduplicated ignoring case, so a key listed twice, or a key and
            // one of its values sharing a path, is exported only once before anything is deleted.
            var keys = chosen
                .Where(i => i.Type is LeftoverType.RegistryKey or LeftoverType.RegistryValue)
                .Select(i => i.Path)
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (keys.Length > 0) RegistryBackup.ExportKeys(keys, Log.Sink);

            var (removed, failed) = UninstallerUtils.DeleteLeftovers(chosen, Log.Sink);
            Log.Write($"Removed {removed} item(s){(failed > 0 ? $", {failed} could not be removed" : "")}.");
        });
    }

    /// <summary>One row in the program list.</summary>
    private sealed class Row
    {
        public InstalledProgram? Program;
        /// <summary>
        /// These getters feed the list's columns and dereference Program, which Reload sets on
        /// every row it creates.
        /// </summary>
        public string? DisplayName => Program!.DisplayName;
        public string? Publisher => Program!.Publisher;
        public string? DisplayVersion => Program!.DisplayVersion;

        public string SizeText
        {
            get
            {
                // EstimatedSize is read as kilobytes, so "2048" becomes 2,097,152 bytes for
                // Format.Bytes; text that does not parse, zero or a negative value shows a blank
                // cell.
                if (!long.TryParse(Program!.EstimatedSize, out var kb) || kb <= 0) return "";
                return Format.Bytes(kb * 1024L);
            }
        }

        public string InstalledText
        {
            get
            {
                var raw = Program!.InstallDate;
                if (string.IsNullOrWhiteSpace(raw)) return "";
                // A value in eight-digit year-month-day form is shown as day, short month name and
                // year; any other non-blank text is shown unchanged.
                if (System.DateTime.TryParseExact(raw.Trim(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var d))
                    return d.ToString("d MMM yyyy");
                return raw;
            }
        }
    }
}
