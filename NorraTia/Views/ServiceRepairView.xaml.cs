/*
 * Shows every installed service beside a recommended start type and offers repairs: per-group
 * resets, single-service start, stop, restart and reset, and several system-wide fixes.
 * BuildActions creates the action tiles once in the constructor. Reload reads the services in the
 * background into _all, and ApplyFilter derives the visible list from _all, the filter text and
 * the problems-only box. Every repair goes through Run, which logs a heading, performs the work
 * with the log as its output callback, and then reloads so the list shows the new state.
 */
using System.Windows;
using NorraTia.App.Infrastructure;
using NorraTia.Services;

namespace NorraTia.App.Views;

// Lists the services on the PC next to the start type NorraTia recommends, and
// offers to bring the disabled ones back.
public partial class ServiceRepairView : SectionView
{
    /// <summary>
    /// Holds every service read by the last Reload, wrapped for binding. The filter only narrows
    /// what is shown and never changes this list.
    /// </summary>
    private List<Row> _all = [];

    public ServiceRepairView() { InitializeComponent(); BuildActions(); }

    protected override void OnFirstShown() => Reload();

    /// <summary>
    /// Refresh and both tile panels are disabled during background work, so their actions cannot be
    /// started again mid-run.
    /// </summary>
    protected override void OnBusyChanged(bool busy)
    {
        RefreshButton.IsEnabled = !busy;
        SetTilesEnabled(GroupHost, !busy);
        SetTilesEnabled(PermissionHost, !busy);
    }

    private void BuildActions()
    {
        // Each reset group gets one tile. Its name is captured by the click handler, and the
        // description uses the number of services in that group.
        foreach (var (name, services) in ServiceRepairService.ResetGroups)
        {
            AddTile(GroupHost, "\uE713", name,
                $"Restores {Format.Count(services.Length, "service")} to their known-good start type.",
                () => ResetGroup(name), width: 232);
        }

        // The two permission resets go through ConfirmRun and its destructive-action prompt
        // because they are hard to reverse. The remaining two tiles run at once without asking.
        AddTile(PermissionHost, "\uEA18", "Reset the security policy",
            "Applies the default local security policy with secedit.",
            () => ConfirmRun("Reset the local security policy to Windows defaults?\n\nThis can undo deliberate hardening and is hard to reverse.",
                "Resetting the security policy", ServiceRepairService.ResetSecurityPolicy), width: 232);

        AddTile(PermissionHost, "\uE8B7", "Reset system folder permissions",
            "Runs icacls over the Windows folder. Takes several minutes.",
            () => ConfirmRun("Reset the permissions on every file under C:\\Windows?\n\nThis takes several minutes and cannot be undone.",
                "Resetting system folder permissions", ServiceRepairService.ResetSystemFolderPermissions), width: 232);

        AddTile(PermissionHost, "\uE895", "Re-register core components",
            "Repairs COM registrations that many services depend on.",
            () => Run("Re-registering core components", ServiceRepairService.ReregisterCoreDlls), width: 232);

        AddTile(PermissionHost, "\uE9D9", "Repair the WMI repository",
            "Fixes the database most hardware queries go through.",
            () => Run("Repairing the WMI repository", ServiceRepairService.RepairWmiRepository), width: 232);
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();

    private async void Reload()
    {
        // services stays null unless GetAll returns inside the background work. In that case the
        // current rows stay in place and nothing is logged.
        List<ServiceRow>? services = null;
        await RunAsync("Reading services", token => { services = ServiceRepairService.GetAll(); });
        if (services is null)
        {
            return;
        }

        _all = services.Select(s => new Row(s)).ToList();
        ApplyFilter();

        // The log line counts all installed services, not just the filtered view.
        var differs = _all.Count(r => r.Service.DiffersFromRecommended);
        Log.WriteHeading("Services");
        Log.Write($"{_all.Count} services installed, {differs} not at the recommended start type.");
    }

    private void Filter_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => ApplyFilter();
    private void Filter_Changed(object sender, RoutedEventArgs e) => ApplyFilter();

    private void ApplyFilter()
    {
        // Both filters apply together. With problems only ticked and "dns" typed, a row shows only
        // if it differs from its recommendation and "dns" appears in its display name or service
        // name, ignoring case. Blank or whitespace text matches every row.
        var text = FilterBox.Text;
        var onlyProblems = OnlyProblems.IsChecked == true;

        // Null names are treated as empty, so Contains is never called on null.
        var shown = _all.Where(r =>
            (!onlyProblems || r.Service.DiffersFromRecommended) &&
            (string.IsNullOrWhiteSpace(text)
                || (r.DisplayName ?? "").Contains(text, StringComparison.OrdinalIgnoreCase)
                || (r.Name ?? "").Contains(text, StringComparison.OrdinalIgnoreCase)));

        // The filtered sequence is materialised, so the list binds to a fixed snapshot of the
        // current filter.
        ServiceList.ItemsSource = shown.ToList();
    }

    // Adapter so each row can expose its brush bindings.
    private sealed class Row(ServiceRow service)
    {
        /// <summary>
        /// Service is the wrapped row itself, which the filter and Selected read to get back to the
        /// data.
        /// </summary>
        public ServiceRow Service = service;
        public string Name => Service.Name;
        public string DisplayName => Service.DisplayName;
        public string Status => Service.Status;
        public string StartType => Service.StartType;
        /// <summary>
        /// Empty when there is no recommendation, the recommended type when the current one
        /// differs, otherwise "OK".
        /// </summary>
        public string RecommendedText => string.IsNullOrEmpty(Service.RecommendedStartType) ? ""
            : Service.DiffersFromRecommended ? Service.RecommendedStartType : "OK";

        /// <summary>
        /// Only the exact status "Running" gets the success colour.
        /// </summary>
        public System.Windows.Media.Brush StatusBrush => Brush(Service.Status == "Running" ? "SuccessBrush" : "TextTertiaryBrush");
        public System.Windows.Media.Brush RecommendedBrush => Brush(Service.DiffersFromRecommended ? "WarningBrush" : "TextTertiaryBrush");

        /// <summary>
        /// A missing resource, or no running Application, falls back to gray.
        /// </summary>
        private static System.Windows.Media.Brush Brush(string key) =>
            System.Windows.Application.Current?.TryFindResource(key) as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
    }

    /// <summary>
    /// Null when nothing is selected or the selection is not a Row, which makes the per-service
    /// buttons do nothing.
    /// </summary>
    private ServiceRow? Selected => (ServiceList.SelectedItem as Row)?.Service;

    private void ServiceList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { }

    /// <summary>
    /// The log sink is passed into the work so its progress lines land under the heading. The list
    /// is reloaded after the work finishes so the rows reflect the new start types and states.
    /// </summary>
    private async void Run(string label, Action<Action<string>> work)
    {
        Log.WriteHeading(label);
        await RunAsync(label, token => work(Log.Sink));
        Reload();
    }

    /// <summary>
    /// Used for actions the prompt presents as destructive; a declined prompt runs nothing.
    /// </summary>
    private void ConfirmRun(string question, string label, Action<Action<string>> work)
    {
        if (!Prompt.ConfirmDestructive(question, label))
        {
            return;
        }

        Run(label, work);
    }

    private void ResetGroup(string groupName)
    {
        // Group resets ask with an ordinary confirmation rather than the destructive one.
        if (!Prompt.Confirm($"Reset the {groupName} services to their known-good start types?", $"Reset {groupName}"))
        {
            return;
        }

        Run($"Resetting {groupName} services", log => ServiceRepairService.ResetGroup(groupName, log));
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } s) Run($"Starting {s.Name}", log => ServiceRepairService.StartService(s.Name, log));
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } s) Run($"Stopping {s.Name}", log => ServiceRepairService.StopService(s.Name, log));
    }

    private void Restart_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } s) Run($"Restarting {s.Name}", log => ServiceRepairService.RestartService(s.Name, log));
    }

    private void ResetOne_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } s)
        {
            return;
        }

        // Without a recommended start type there is nothing to reset to, so the user is told and
        // no work runs.
        if (string.IsNullOrEmpty(s.RecommendedStartType))
        {
            Prompt.Info($"NorraTia does not have a recommended start type for {s.Name}.");
            return;
        }

        Run($"Resetting {s.Name}", log => ServiceRepairService.SetStartType(s.Name, s.RecommendedStartType, log));
    }
}
