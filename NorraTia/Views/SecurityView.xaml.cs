/*
 * Runs a security audit in the background and shows the results as tiles, a port list and a task
 * list, with an HTML export. RunAudit fills the three lists _checks, _ports and _tasks and then
 * builds the display from them. Export_Click and BuildReport read the same lists later, so a saved
 * report reflects the most recent audit. The audit starts the first time the section is shown and
 * runs again on Refresh.
 */
using System.IO;
using System.Windows;
using NorraTia.App.Controls;
using NorraTia.App.Infrastructure;
using NorraTia.Services;

namespace NorraTia.App.Views;

// The audit of what is protecting the system, and what is listening with it.
public partial class SecurityView : SectionView
{
    /// <summary>
    /// These hold the results of the last audit. RunAudit replaces each list as a whole, and the
    /// display code and report builder read them; Export_Click treats an empty _checks as no audit
    /// yet.
    /// </summary>
    private List<SecurityCheck> _checks = [];
    private List<OpenPort> _ports = [];
    private List<ScheduledTaskRow> _tasks = [];

    public SecurityView() => InitializeComponent();

    protected override void OnFirstShown() => RunAudit();

    /// <summary>
    /// Refresh and export are disabled while background work runs. This stops a second audit from
    /// overlapping the first, and stops an export from mixing lists from two audits.
    /// </summary>
    protected override void OnBusyChanged(bool busy)
    {
        RefreshButton.IsEnabled = !busy;
        ExportButton.IsEnabled = !busy;
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => RunAudit();

    private async void RunAudit()
    {
        // Placeholder tiles appear straight away while the audit runs.
        ChecksHost.Children.Clear();
        var tiles = new List<MetricTile>();
        // These six labels only seed the placeholders. The finished tiles come from _checks, so
        // their number and names follow whatever RunChecks returns.
        foreach (var label in (string[])["Activation", "Firewall", "Antivirus", "UAC", "Secure Boot", "BitLocker"])
        {
            var tile = new MetricTile { Label = label, Width = 214, Margin = new Thickness(0, 0, 10, 10) };
            tile.SetPending();
            tiles.Add(tile);
            ChecksHost.Children.Add(tile);
        }

        // The three service calls run in order, with a cancellation check between each, so a
        // cancel skips the remaining reads. Any field already assigned keeps its new value.
        await RunAsync("Auditing security", token =>
        {
            _checks = SecurityService.RunChecks();
            token.ThrowIfCancellationRequested();
            _ports = SecurityService.GetListeningPorts();
            token.ThrowIfCancellationRequested();
            _tasks = SecurityService.GetThirdPartyTasks();
        });

        // Replace the placeholders with the real readings.
        ChecksHost.Children.Clear();
        foreach (var check in _checks)
        {
            var tile = new MetricTile { Label = check.Name, Width = 214, Margin = new Thickness(0, 0, 10, 10) };
            tile.Set(check.Value, Map(check.Level), check.Detail);
            ChecksHost.Children.Add(tile);
        }

        // Ports are wrapped in PortRow for binding, while tasks bind directly.
        PortList.ItemsSource = _ports.Select(p => new PortRow(p)).ToList();
        TaskList.ItemsSource = _tasks;

        // Ports flagged Risky add a suffix to the summary. With 2 risky ports the text ends in " ·
        // 2 worth checking"; with none, nothing is added.
        var risky = _ports.Count(p => p.Risky);
        PortSummary.Text = Format.Count(_ports.Count, "port") + (risky > 0 ? $" · {risky} worth checking" : "");
        TaskSummary.Text = Format.Count(_tasks.Count, "task");

        // Bad outranks Warning in the headline. 1 bad and 2 warnings gives "1 problem, 2 to
        // review", 0 bad and 3 warnings gives "3 to review", and neither gives "Everything checks
        // out".
        var bad = _checks.Count(c => c.Level == SecurityLevel.Bad);
        var warn = _checks.Count(c => c.Level == SecurityLevel.Warning);
        SummaryText.Text = bad > 0
            ? $"{bad} problem{(bad == 1 ? "" : "s")}" + (warn > 0 ? $", {warn} to review" : "")
            : warn > 0 ? $"{warn} to review" : "Everything checks out";
    }

    /// <summary>
    /// Any level other than the three named ones shows as a neutral tile.
    /// </summary>
    private static MetricState Map(SecurityLevel level) => level switch
    {
        SecurityLevel.Good => MetricState.Good,
        SecurityLevel.Warning => MetricState.Warning,
        SecurityLevel.Bad => MetricState.Bad,
        _ => MetricState.Neutral
    };

    // Adapter so a port can be bound to the list columns with its note brush.
    private sealed class PortRow(OpenPort p)
    {
        public string Protocol => p.Protocol;
        public string LocalAddress => p.LocalAddress;
        public string ProcessName => p.ProcessName;
        public int Pid => p.Pid;
        public string RiskNote => p.RiskNote ?? "";

        /// <summary>
        /// Risky ports get the warning colour and others the tertiary text colour. If there is no
        /// running Application or the resource is missing, gray is used.
        /// </summary>
        public System.Windows.Media.Brush NoteBrush =>
            Application.Current?.TryFindResource(p.Risky ? "WarningBrush" : "TextTertiaryBrush")
                as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // An empty _checks list means no audit has produced results yet, and exporting then would
        // give empty tables.
        if (_checks.Count == 0)
        {
            Prompt.Info("Run the audit first, then export.");
            return;
        }

        var path = Prompt.SaveHtmlReport($"norratia-security-{DateTime.Now:yyyyMMdd}.html");
        // A null path ends the export without writing anything.
        if (path is null)
        {
            return;
        }

        try
        {
            // The status line and the offer to open the file come only after the write succeeds.
            // Any exception from writing or opening is shown as an error instead.
            File.WriteAllText(path, BuildReport());
            SetStatus("Security report saved to " + path);
            if (Prompt.Confirm($"Report saved.\n\nOpen it now?", "Security report"))
            {
                OpenExternal(path);
            }
        }
        catch (Exception ex)
        {
            Prompt.Error("Could not save the report: " + ex.Message);
        }
    }

    private string BuildReport()
    {
        // Each table gets one string row per item. Null details and risk notes become empty cells,
        // the PID is turned into text, and the three sections appear in a fixed order.
        var checks = HtmlReport.Table(["Check", "Status", "Detail"],
            _checks.Select(c => new[] { c.Name, c.Value, c.Detail ?? "" }).ToArray());
        var ports = HtmlReport.Table(["Protocol", "Local address", "Process", "PID", "Note"],
            _ports.Select(p => new[] { p.Protocol, p.LocalAddress, p.ProcessName, p.Pid.ToString(), p.RiskNote ?? "" }).ToArray());
        var tasks = HtmlReport.Table(["Task", "Status", "Next run", "Author"],
            _tasks.Select(t => new[] { t.Name, t.Status, t.NextRun, t.Author }).ToArray());

        return HtmlReport.Wrap("NorraTia security audit",
            HtmlReport.Section("Protection status", checks) +
            HtmlReport.Section("Listening ports", ports) +
            HtmlReport.Section("Non-Microsoft scheduled tasks", tasks));
    }
}
