/*
 * Shows battery charge, health, status and chemistry as metric tiles, lists power plans for
 * switching, and offers fast startup and hibernation toggles plus report shortcuts. Reload does
 * every service read inside one RunAsync call, then fills the page after the await. Plan switches
 * and hibernation changes call Reload again, so the page shows what Windows now reports. The
 * _suppressPlanEvent flag is shared between Reload and the selection handler so that selection set
 * by code never triggers a switch prompt.
 */
using System.Windows;
using System.Windows.Controls;
using NorraTia.App.Controls;
using NorraTia.Services;

namespace NorraTia.App.Views;

public partial class BatteryView : SectionView
{
    /// <summary>
    /// The four tiles are created in code rather than markup and added to BatteryHost in this order
    /// by the constructor.
    /// </summary>
    private readonly MetricTile _charge = new() { Label = "Charge" };
    private readonly MetricTile _health = new() { Label = "Battery health" };
    private readonly MetricTile _status = new() { Label = "Status" };
    private readonly MetricTile _chemistry = new() { Label = "Chemistry" };

    /// <summary>
    /// True while code sets PlanList's items or selection, so PlanList_SelectionChanged ignores
    /// those changes instead of asking to switch plans.
    /// </summary>
    private bool _suppressPlanEvent;

    public BatteryView()
    {
        InitializeComponent();
        foreach (var tile in new[] { _charge, _health, _status, _chemistry })
        {
            tile.Width = 196; tile.Margin = new Thickness(0, 0, 10, 10);
            BatteryHost.Children.Add(tile);
        }

        AddTile(ReportHost, "\uE9D2", "Battery report",
            "Windows' own report on capacity history and recent usage.",
            GenerateBatteryReport, width: 268);
        AddTile(ReportHost, "\uE945", "Energy report",
            "Watches for 60 seconds and lists what is keeping the PC awake.",
            GenerateEnergyReport, width: 268);
        AddTile(ReportHost, "\uE713", "Windows power settings",
            "Opens the Windows page for screen and sleep timeouts.",
            () => OpenExternal("ms-settings:powersleep"), width: 268);
    }

    protected override void OnFirstShown() => Reload();
    protected override void OnBusyChanged(bool busy) { RefreshButton.IsEnabled = !busy; SetTilesEnabled(ReportHost, !busy); }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();

    private async void Reload()
    {
        // Tiles show a pending state until the read finishes; if battery comes back null they stay
        // that way, since the method returns before setting them.
        foreach (var tile in new[] { _charge, _health, _status, _chemistry })
            tile.SetPending();

        BatteryInfo? battery = null;
        List<PowerPlan>? plans = null;
        var fastStartup = false;
        var hibernate = false;
        string? sleepStates = null;

        // All five reads run inside one RunAsync call; the results are passed out through the
        // captured locals and only used after the await.
        await RunAsync("Reading power settings", _ =>
        {
            battery = PowerService.GetBattery();
            plans = PowerService.GetPowerPlans();
            fastStartup = PowerService.IsFastStartupEnabled();
            hibernate = PowerService.IsHibernateEnabled();
            sleepStates = PowerService.GetSleepStates();
        });

        // battery stays null if the background work did not assign it, in which case nothing else
        // on the page is updated.
        if (battery is null) return;

        NoBatteryCard.Visibility = battery.Present ? Visibility.Collapsed : Visibility.Visible;
        BatteryHost.Visibility = battery.Present ? Visibility.Visible : Visibility.Collapsed;
        if (battery.Present)
        {
            // Charge of 40% or more is Good, 15–39% is Warn and below 15% is Bad; for example 22%
            // shows as Warn.
            _charge.Set($"{battery.ChargePercent}%", battery.ChargePercent >= 40 ? MetricState.Good : battery.ChargePercent >= 15 ? MetricState.Warn : MetricState.Bad);
            // Health uses 80 and 50 as cut-offs, so 65% shows as Warn; when no health figure is
            // available the capacity numbers are not shown.
            if (battery.HealthPercent is { } health)
                _health.Set($"{health}%", health >= 80 ? MetricState.Good : health >= 50 ? MetricState.Warn : MetricState.Bad,
                    $"{battery.FullChargeCapacity} of {battery.DesignCapacity} mWh");
            else
                _health.Set("Unknown", MetricState.Neutral, "This battery does not report its capacity");
            _status.Set(battery.Status, MetricState.Neutral);
            _chemistry.Set(battery.Chemistry, MetricState.Neutral, battery.Name);
        }

        // Rebinding the list and selecting the active plan would raise SelectionChanged, so the
        // flag is set around both steps.
        _suppressPlanEvent = true;
        PlanList.ItemsSource = (plans ?? new()).Select(p => new PlanRow { Plan = p }).ToList();
        var active = PlanList.Items.OfType<PlanRow>().FirstOrDefault(p => p.Plan.IsActive);
        if (active is not null) PlanList.SelectedItem = active;
        _suppressPlanEvent = false;

        FastStartupToggle.IsChecked = fastStartup;
        HibernateToggle.IsChecked = hibernate;

        Log.WriteHeading("Power");
        if (battery.Present)
        {
            Log.Write($"Battery: {battery.ChargePercent}% · {battery.Status}");
            if (battery.HealthPercent is { } health)
                Log.Write($"Health: {health}% of design capacity");
        }
        else Log.Muted("No battery present.");

        if (!string.IsNullOrWhiteSpace(sleepStates))
        {
            Log.WriteHeading("Available sleep states");
            Log.Muted(sleepStates.Trim());
        }
    }

    private void PlanList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressPlanEvent) return;
        // Selecting the plan that is already active does nothing.
        if (PlanList.SelectedItem is not PlanRow row || row.Plan.IsActive) return;

        if (!Infrastructure.Prompt.Confirm(
                $"Switch to the \"{row.Plan.Name}\" power plan?", "Change power plan"))
        {
            // On decline, the active plan's row is selected again under the flag so this handler
            // does not show a second prompt.
            _suppressPlanEvent = true;
            PlanList.SelectedItem = PlanList.Items.OfType<PlanRow>().FirstOrDefault(p => p.Plan.IsActive);
            _suppressPlanEvent = false;
            return;
        }

        Log.WriteHeading("Switching power plan");
        // The switch runs synchronously on the UI thread; Reload then rebuilds the rows so the
        // Active marker moves to the new plan.
        PowerService.SetActivePlan(row.Plan.Guid, Log.Sink);
        Reload();
    }

    private void FastStartup_Click(object sender, RoutedEventArgs e)
    {
        var on = FastStartupToggle.IsChecked == true;
        Log.WriteHeading(on ? "Enabling fast startup" : "Disabling fast startup");
        try
        {
            PowerService.SetFastStartup(on, Log.Sink);
        }
        catch (Exception ex)
        {
            Log.Error(ex.Message);
            // If the change throws, the toggle is put back to its previous state so it does not
            // show a setting that was not applied.
            FastStartupToggle.IsChecked = !on;
        }
    }

    private async void Hibernate_Click(object sender, RoutedEventArgs e)
    {
        var on = HibernateToggle.IsChecked == true;
        Log.WriteHeading(on ? "Enabling hibernation" : "Disabling hibernation");
        await RunAsync("Changing hibernation", _ => PowerService.SetHibernate(on, Log.Sink));
        // Unlike fast startup, the toggle is not reverted here; Reload re-reads the hibernation
        // state and sets the toggle from it.
        Reload();
    }

    private async void GenerateBatteryReport()
    {
        Log.WriteHeading("Generating the battery report");
        string? path = null;
        await RunAsync("Generating the battery report", _ =>
        {
            path = PowerService.GenerateBatteryReport(Log.Sink);
        });

        // path stays null if the service returned none or the background call did not assign it.
        if (path is null)
        {
            Infrastructure.Prompt.Info("Windows did not produce a battery report. This usually means the PC has no battery.", "NorraTia");
            return;
        }
        Log.Success("Saved to " + path);
        if (Infrastructure.Prompt.Confirm("Battery report saved.\n\nOpen it now?", "Battery report"))
            OpenExternal(path);
    }

    private async void GenerateEnergyReport()
    {
        if (!Infrastructure.Prompt.Confirm(
                "Windows will watch power behavior for 60 seconds and then write a report.\n\nLeave the PC alone while it runs. Continue?",
                "Energy report"))
            return;

        Log.WriteHeading("Generating the energy report");
        string? path = null;
        await RunAsync("Generating the energy report", _ =>
        {
            path = PowerService.GenerateEnergyReport(Log.Sink);
        });

        if (path is null)
        {
            Infrastructure.Prompt.Info("Windows did not produce an energy report.", "NorraTia");
            return;
        }
        Log.Success("Saved to " + path);
        if (Infrastructure.Prompt.Confirm("Energy report saved.\n\nOpen it now?", "Energy report"))
            OpenExternal(path);
    }

    /// <summary>
    /// Wraps a PowerPlan for data binding; ActiveText is empty for every plan but the active one.
    /// </summary>
    private sealed class PlanRow
    {
        public PowerPlan Plan = null!;
        public string Name => Plan.Name;
        public string Guid => Plan.Guid;
        public string ActiveText => Plan.IsActive ? "Active" : "";
    }
}
