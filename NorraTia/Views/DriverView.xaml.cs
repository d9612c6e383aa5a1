/*
 * Lists installed drivers with a problems-only filter and a name or class search, and runs backup,
 * restore, reinstall and update checks through DriverService, with progress written to the log.
 * The full list is read on first display, on Refresh and after a reinstall. It is kept in _all,
 * and ApplyFilter rebuilds the visible rows from it on every filter or search change. Reinstall
 * needs both an idle view and a selected row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorraTia.App.Infrastructure;
using NorraTia.Services;

namespace NorraTia.App.Views;

public partial class DriverView : SectionView
{
    /// <summary>
    /// Holds every driver from the last successful read; filtering never changes it, it only builds
    /// new lists from it.
    /// </summary>
    private List<Row> _all = new();

    public DriverView()
    {
        InitializeComponent();
    }

    protected override void OnFirstShown() => Reload();

    protected override void OnBusyChanged(bool busy)
    {
        RefreshButton.IsEnabled = !busy;
        BackupButton.IsEnabled = !busy;
        RestoreButton.IsEnabled = !busy;
        UpdateButton.IsEnabled = !busy;
        // The selection rule matches DriverList_SelectionChanged, so the button stays correct
        // whichever of the two events fires last.
        ReinstallButton.IsEnabled = !busy && DriverList.SelectedItem is not null;
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();

    private async void Reload()
    {
        List<DriverInfo>? drivers = null;
        // If the delegate does not complete, drivers stays null and the grid keeps the previous
        // rows.
        await RunAsync("Reading drivers", _ => drivers = DriverService.GetAll());
        if (drivers is null) return;

        _all = drivers.Select(d => new Row { Driver = d }).ToList();
        ApplyFilter();

        var problems = drivers.Count(d => d.HasIssue);
        // Zero problems reads "no issues"; otherwise it reads, for example, "3 with issues".
        SummaryText.Text = Format.Count(drivers.Count, "driver") + " · " + (problems == 0 ? "no issues" : $"{problems} with issues");

        Log.WriteHeading("Drivers");
        Log.Write(Format.Count(drivers.Count, "driver") + $" installed, {problems} flagged.");
        // The count above uses HasIssue, but only drivers with a nonzero ErrorCode are logged as
        // errors, so the two numbers can differ.
        foreach (var d in drivers.Where(d => d.ErrorCode != 0)) Log.Error($"  {d.DeviceName}: {d.Issue}");
    }

    private void Filter_Changed(object sender, RoutedEventArgs e) => ApplyFilter();
    private void Search_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void ApplyFilter()
    {
        var q = SearchBox.Text;
        var problemsOnly = ProblemsOnly.IsChecked == true;
        var rows = _all.Where(r =>
        {
            if (problemsOnly && !r.Driver.HasIssue) return false;
            // A blank query matches everything; otherwise the device name or the class must
            // contain it, ignoring case, with null values treated as empty.
            if (!string.IsNullOrWhiteSpace(q)
                && !(r.DeviceName ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
                && !(r.DeviceClass ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }).ToList();
        DriverList.ItemsSource = rows;
        // The hint shows only when the problems filter alone empties the list, not when a search
        // is also active.
        if (problemsOnly && rows.Count == 0 && _all.Count > 0 && string.IsNullOrWhiteSpace(q))
            SetStatus("No driver problems found — untick \"Problems only\" to see everything.");
    }

    private DriverInfo? Selected => (DriverList.SelectedItem as Row)?.Driver;

    private void DriverList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ReinstallButton.IsEnabled = !IsBusy && Selected is not null;
    }

    private async void Backup_Click(object sender, RoutedEventArgs e)
    {
        var folder = Prompt.PickFolder("Where should the driver backup go?");
        if (folder is null) return;
        Log.WriteHeading("Backing up drivers");
        await RunAsync("Backing up drivers", _ => DriverService.BackupAll(folder, Log.Sink));
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        var folder = Prompt.PickFolder("Choose a folder containing driver packages");
        if (folder is null) return;
        if (!Prompt.Confirm("Install every driver package found under:\n\n" + folder + "\n\nWindows will only install packages that are valid for this PC.", "Restore drivers")) return;
        Log.WriteHeading("Restoring drivers");
        await RunAsync("Restoring drivers", _ => DriverService.RestoreFrom(folder, Log.Sink));
    }

    private async void Reinstall_Click(object sender, RoutedEventArgs e)
    {
        var d = Selected;
        if (d is null) return;
        if (!Prompt.ConfirmDestructive("Force-reinstall the driver for " + d.DeviceName + "?\n\nNorraTia exports the current driver store first and puts it back if the removal goes wrong. The device may disappear briefly, and a restart may be needed afterwards.", "Reinstall driver")) return;
        Log.WriteHeading("Reinstalling " + d.DeviceName);
        await RunAsync("Reinstalling driver", _ => DriverService.Reinstall(d, Log.Sink));
        // Reload is async void and is not awaited; it rereads the list whatever the reinstall's
        // outcome.
        Reload();
    }

    private void Update_Click(object sender, RoutedEventArgs e)
    {
        Log.WriteHeading("Checking for driver updates");
        // Runs directly on the UI thread without RunAsync, so no busy state is set while it runs.
        DriverService.CheckForUpdates(Log.Sink);
    }

    private sealed class Row
    {
        public DriverInfo Driver = null!;
        public string? DeviceName => Driver.DeviceName;
        public string? DeviceClass => Driver.DeviceClass;
        public string? DriverVersion => Driver.DriverVersion;
        public string DriverDateText => Driver.DriverDateText;
        public string? Signer => Driver.Signer;
        public string Issue => Driver.Issue;
        /// <summary>
        /// Priority: a nonzero error code gives DangerBrush, otherwise HasIssue gives WarningBrush,
        /// otherwise TextTertiaryBrush.
        /// </summary>
        public Brush IssueBrush => Br(Driver.ErrorCode != 0 ? "DangerBrush" : Driver.HasIssue ? "WarningBrush" : "TextTertiaryBrush");
    }

    /// <summary>
    /// Falls back to gray when there is no application, the key is missing, or the resource is not
    /// a Brush.
    /// </summary>
    private static Brush Br(string key) => (Application.Current?.TryFindResource(key) as Brush) ?? Brushes.Gray;
}
