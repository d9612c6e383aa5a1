/*
 * Runs a connection health check shown as five metric tiles, beside a grid of repair tiles that
 * each call NetworkService through the shared Run helper. Diagnose marks every metric tile
 * pending, runs the check inside RunAsync, then fills the tiles and writes an adapter summary to
 * the log. Repairs write their progress through Log.Sink and, unless they pass rediagnose false,
 * start a fresh Diagnose afterwards. OnBusyChanged turns off the refresh button and every action
 * tile while RunAsync work is active.
 */
using System.Windows;
using System.Windows.Controls;
using NorraTia.App.Controls;
using NorraTia.App.Infrastructure;
using NorraTia.Services;

namespace NorraTia.App.Views;

public partial class NetworkView : SectionView
{
    /// <summary>
    /// The five metric tiles are created once and reused, and each Diagnose call overwrites their
    /// values rather than rebuilding them.
    /// </summary>
    private readonly MetricTile _ip = new() { Label = "IPv4 address" };
    private readonly MetricTile _gateway = new() { Label = "Default gateway" };
    private readonly MetricTile _dns = new() { Label = "DNS servers" };
    private readonly MetricTile _internet = new() { Label = "Internet" };
    private readonly MetricTile _resolution = new() { Label = "Name resolution" };

    public NetworkView()
    {
        InitializeComponent();
        foreach (var tile in new[] { _ip, _gateway, _dns, _internet, _resolution })
        {
            // The margin leaves 10 units to the right of and below each tile, spacing them apart
            // inside MetricsHost.
            tile.Margin = new Thickness(0, 0, 10, 10);
            tile.Width = 196;
            MetricsHost.Children.Add(tile);
        }

        BuildActions();
    }

    protected override void OnFirstShown() => Diagnose();

    protected override void OnBusyChanged(bool busy)
    {
        RefreshButton.IsEnabled = !busy;
        // The type check skips any child of ActionsHost that is not an ActionTile.
        foreach (var child in ActionsHost.Children)
        {
            if (child is ActionTile tile) tile.IsEnabled = !busy;
        }
    }

    private void BuildActions()
    {
        Add("\uE895", "Flush DNS cache", "Clears cached lookups when a site resolves to the wrong address.",
            () => Run("Flushing DNS", log => NetworkService.FlushDns(log)));

        Add("\uE72C", "Reset Winsock and TCP/IP", "Rebuilds the network stack. Needs a restart.",
            () => Run("Resetting the network stack", log => NetworkService.ResetWinsock(log)));

        Add("\uE774", "Use Google and Cloudflare DNS", "Points every adapter at 8.8.8.8 and 1.1.1.1.",
            () => Run("Setting public DNS", log => NetworkService.SetPublicDns(log)));

        Add("\uE9D5", "Release and renew DHCP", "Asks the router for a fresh address lease.",
            () => Run("Renewing DHCP", log => NetworkService.RenewDhcp(log)));

        Add("\uE713", "Reset proxy settings", "Clears a proxy left behind by adware or a VPN.",
            () => Run("Resetting the proxy", log => NetworkService.ResetProxy(log)));

        Add("\uEA18", "Reset firewall rules", "Restores the default rules. Custom rules are backed up first.", ResetFirewall);

        // The title reads the IPv6 state when the tiles are built, so it says "Enable IPv6" while
        // IPv6 is disabled; RebuildIpv6Tile runs this method again to refresh the title after a
        // toggle.
        Add("\uE701", NetworkService.IsIpv6Disabled() ? "Enable IPv6" : "Disable IPv6",
            "Some routers behave better with IPv6 turned off.", ToggleIpv6);

        Add("\uE72D", "Fix network discovery", "Starts the services that let this PC see others on the network.",
            () => Run("Fixing network discovery", log => NetworkService.FixNetworkDiscovery(log)));

        Add("\uE777", "Reset everything", "Runs every repair above in order. Needs a restart afterwards.", ResetAll);
    }

    private void Add(string icon, string title, string description, System.Action action)
    {
        var tile = ActionTile.Create(icon, title, description, action);
        tile.Width = 268;
        tile.Margin = new Thickness(0, 0, 10, 10);
        ActionsHost.Children.Add(tile);
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Diagnose();

    private async void Diagnose()
    {
        foreach (var tile in new[] { _ip, _gateway, _dns, _internet, _resolution })
        {
            tile.SetPending();
        }

        NetworkDiagnostics? result = null;
        // The lambda sets result only when NetworkService.Diagnose returns. If result stays null,
        // the method returns early and the tiles stay pending.
        await RunAsync("Testing the connection", _ => result = NetworkService.Diagnose());
        if (result is null) return;

        // A null address, gateway or DNS list is shown as "None" with Bad state, and any value is
        // shown as it is with Good state.
        _ip.Set(result.IpAddress ?? "None", result.IpAddress is null ? MetricState.Bad : MetricState.Good);
        _gateway.Set(result.Gateway ?? "None", result.Gateway is null ? MetricState.Bad : MetricState.Good);
        _dns.Set(result.DnsServers ?? "None", result.DnsServers is null ? MetricState.Bad : MetricState.Good);
        _internet.Set(result.InternetReachable ? "Reachable" : "Unreachable",
            result.InternetReachable ? MetricState.Good : MetricState.Bad,
            result.InternetReachable ? $"{result.PingMs} ms to 1.1.1.1" : "Ping to 1.1.1.1 failed");
        _resolution.Set(result.DnsResolves ? "Working" : "Failing",
            result.DnsResolves ? MetricState.Good : MetricState.Bad);

        Log.WriteHeading("Connection test");
        foreach (var line in NetworkService.GetAdapterSummary())
        {
            Log.Muted($"  {line}");
        }

        // The healthy message needs both reachability and name resolution to pass; a missing
        // address or gateway alone does not change it.
        if (result.InternetReachable && result.DnsResolves)
            Log.Write("The connection looks healthy.");
        else
            Log.Write("Something is wrong with the connection — try the repairs on the left.");
    }

    /// <summary>
    /// Writes the heading, then runs the work inside RunAsync with Log.Sink as its line logger. By
    /// default it then runs Diagnose again so the tiles show the result of the repair. Because the
    /// method is async void, callers return before the work finishes.
    /// </summary>
    private async void Run(string label, System.Action<System.Action<string>> work, bool rediagnose = true)
    {
        Log.WriteHeading(label);
        await RunAsync(label, _ => work(Log.Sink));
        if (rediagnose) Diagnose();
    }

    private void ResetFirewall()
    {
        if (!Prompt.ConfirmDestructive(
                "Reset the Windows Firewall to its default rules?\n\n" +
                "Every custom rule is removed. NorraTia exports the current rules to a .wfw file " +
                "first so they can be re-imported with netsh advfirewall import.",
                "Reset firewall rules"))
        {
            return;
        }

        // With rediagnose false, no connection test follows the firewall reset.
        Run("Resetting the firewall", log => NetworkService.ResetFirewall(log), rediagnose: false);
    }

    private void ToggleIpv6()
    {
        // The current state is read before the prompt and passed to SetIpv6Enabled as the enable
        // flag. This turns IPv6 on when it was off and off when it was on.
        var disabled = NetworkService.IsIpv6Disabled();
        var verb = disabled ? "enable" : "disable";
        if (!Prompt.Confirm($"This will {verb} IPv6 on every adapter and needs a restart to take effect.\n\nContinue?", "Toggle IPv6"))
        {
            return;
        }

        Run("Toggling IPv6", log =>
        {
            NetworkService.SetIpv6Enabled(disabled, log);
            // After the change, OnUi rebuilds the action tiles so the IPv6 tile's title matches
            // the new state.
            OnUi(RebuildIpv6Tile);
        }, rediagnose: false);
    }

    private void RebuildIpv6Tile()
    {
        // Clearing removes every action tile, not only the IPv6 one, and BuildActions then creates
        // all nine again.
        ActionsHost.Children.Clear();
        BuildActions();
    }

    private void ResetAll()
    {
        if (!Prompt.ConfirmDestructive(
                "Run every network repair in sequence?\n\n" +
                "This flushes DNS, rebuilds the network stack, renews the DHCP lease, clears the proxy " +
                "and repairs discovery. You will need to restart afterwards.",
                "Reset all network settings"))
        {
            return;
        }

        // Five repairs run one after another in a single busy operation, with the Winsock reset
        // last. Public DNS, the firewall and IPv6 are not touched. The default rediagnose value
        // means a connection test follows.
        Run("Resetting all network settings", log =>
        {
            NetworkService.FlushDns(log);
            NetworkService.ResetProxy(log);
            NetworkService.RenewDhcp(log);
            NetworkService.FixNetworkDiscovery(log);
            NetworkService.ResetWinsock(log);
            log(string.Empty);
            log("All repairs finished. Restart Windows to complete the reset.");
        });
    }
}
