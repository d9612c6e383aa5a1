/*
 * Shows a PC health summary made of six metric tiles, a score ring with a verdict line, navigation
 * shortcuts and up to eight follow-up rows. Refresh first resets every tile to pending. It then
 * measures storage, startup programs, junk, updates, crashes and drivers inside RunAsync, pushing
 * each tile update through OnUi as soon as that measurement is ready. Only when the final
 * health-score calculation completes does the code after the await draw the ring, colour the score
 * and build the attention rows from the raw counts collected along the way. The tune-up button
 * cleans the same four junk categories the Junk tile measures, then refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using NorraTia.App.Controls;
using NorraTia.App.Infrastructure;
using NorraTia.App.Navigation;
using NorraTia.Services;

namespace NorraTia.App.Views;

public partial class DashboardView : SectionView
{
    /// <summary>
    /// Score the ring is drawn from; UpdateRing reads it on every resize, so it stays 0 until a
    /// refresh completes and then keeps the last completed score.
    /// </summary>
    private int _score;

    private readonly MetricTile _storage = new() { Label = "Free space (C:)" };
    private readonly MetricTile _junk = new() { Label = "Junk to clear" };
    private readonly MetricTile _startup = new() { Label = "Startup programs" };
    private readonly MetricTile _crashes = new() { Label = "Crashes this year" };
    private readonly MetricTile _drivers = new() { Label = "Driver issues" };
    private readonly MetricTile _updates = new() { Label = "Last update" };

    public DashboardView()
    {
        InitializeComponent();
        // Refresh resets these same six tiles, and StatHost shows them in the order listed here.
        foreach (var tile in new[] { _storage, _junk, _startup, _crashes, _drivers, _updates })
        {
            tile.Width = 196;
            tile.Margin = new Thickness(0, 0, 10, 10);
            StatHost.Children.Add(tile);
        }

        BuildShortcuts();
        GreetingText.Text = Greeting();

        // ActualWidth and ActualHeight change with layout, so the arc is recomputed on every
        // resize; before the first layout UpdateRing exits on a zero radius.
        SizeChanged += (_, _) => UpdateRing();
    }

    /// <summary>
    /// The first refresh runs when the view is first shown, not in the constructor, so the checks
    /// don't start while the view is only being built.
    /// </summary>
    protected override void OnFirstShown() => Refresh();

    protected override void OnBusyChanged(bool busy)
    {
        // Both buttons start background work, so disabling them while busy stops a refresh and a
        // tune-up from overlapping.
        RefreshButton.IsEnabled = !busy;
        TuneUpButton.IsEnabled = !busy;
    }

    private static string Greeting()
    {
        var hour = DateTime.Now.Hour;
        // Hour 11 gives "Good morning", 12 through 17 give "Good afternoon", and 18 onward gives
        // "Good evening".
        var part = hour < 12 ? "Good morning" : hour < 18 ? "Good afternoon" : "Good evening";
        return $"{part}, {Environment.UserName}";
    }

    private void BuildShortcuts()
    {
        foreach (var id in new[] { "junk-cleaner", "repair-tools", "health", "security", "hardware", "system-report" })
        {
            var entry = NavCatalog.Find(id);
            // Ids that the catalog doesn't know are skipped, so no shortcut tile is made for them.
            if (entry is null) continue;

            // The id is copied into a local so each click handler navigates to its own entry.
            var target = entry.Id;
            AddTile(ShortcutHost, entry.Icon, entry.Title, entry.Description,
                () => MainWindow.Instance.Navigate(target), 300);
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

    private async void Refresh()
    {
        foreach (var tile in new[] { _storage, _junk, _startup, _crashes, _drivers, _updates })
            tile.SetPending();

        // Clearing the score, verdict and attention rows first means stale results from an earlier
        // run never show beside pending tiles.
        ScoreText.Text = "…";
        ScoreRing.Visibility = Visibility.Collapsed;
        VerdictText.Text = "Checking your PC…";
        AttentionHost.Children.Clear();
        AttentionHeading.Visibility = Visibility.Collapsed;

        // The background lambda writes these locals, and the code after the await reads them to
        // build the verdict and attention list.
        int score = 0;
        List<(string Name, int Possible, int Awarded, string Detail)>? checks = null;

        long freeBytes = 0, totalBytes = 0, junkBytes = 0;
        int startupCount = 0, crashCount = 0, driverIssues = 0;
        DateTime? lastUpdate = null;

        await RunAsync("Checking your PC", token =>
        {
            // Storage.
            var c = DiskService.GetFixedDrives()
                .FirstOrDefault(d => d.Letter.StartsWith(System.IO.Path.GetPathRoot(Environment.SystemDirectory)!.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
            // The system drive is matched by taking the root of the system directory, for example
            // "C:\" trimmed to "C:", as a case-insensitive prefix of each fixed drive letter; if
            // no drive matches, the storage tile stays pending and freeBytes and totalBytes stay
            // 0.
            if (c is not null)
            {
                freeBytes = c.FreeBytes;
                totalBytes = c.TotalBytes;
                var percent = totalBytes > 0 ? freeBytes * 100.0 / totalBytes : 0;

                // For example, 50 GB free of 500 GB is 10%, which is not above 15 but is above 7,
                // so the tile shows Warning.
                OnUi(() => _storage.Set(Format.Bytes(freeBytes),
                    percent > 15 ? MetricState.Good : percent > 7 ? MetricState.Warning : MetricState.Danger,
                    $"{percent:0}% of {Format.Bytes(totalBytes)}"));
            }

            // Cancellation is checked between measurements, so a cancelled run stops before the
            // next slow call.
            token.ThrowIfCancellationRequested();

            // Startup.
            startupCount = StartupService.CountEnabled();
            // A count of 9 is Good, 10 through 20 are Warning, and 21 or more is Danger.
            OnUi(() => _startup.Set(startupCount.ToString(),
                startupCount < 10 ? MetricState.Good : startupCount <= 20 ? MetricState.Warning : MetricState.Danger,
                "launch when you sign in"));

            token.ThrowIfCancellationRequested();

            // Junk.
            var junkCategories = JunkCleanerService.GetCategories()
                .Where(ca => ca.Id is "temp" or "wupdate_cache" or "crash_dumps" or "wer");
            // Only the four listed categories are summed, the same set the tune-up cleans, so the
            // estimate matches what the tune-up can remove.
            foreach (var category in junkCategories)
                junkBytes += JunkCleanerService.GetSize(category);

            // A fixed copy is captured for the UI callback instead of the shared local.
            var j = junkBytes;
            // 1L << 30 is 1 GiB, so 1 GiB or more of junk turns the tile to Warning.
            OnUi(() => _junk.Set(Format.Bytes(j),
                j < 1L << 30 ? MetricState.Good : MetricState.Warning, "temp files, caches and logs"));

            token.ThrowIfCancellationRequested();

            // Windows update.
            var diag = UpdateRepairService.Diagnose();
            lastUpdate = diag.LastSuccessfulUpdate;
            var wu = lastUpdate;
            OnUi(() =>
            {
                if (wu is not null)
                {
                    // Days are truncated, so 30.9 days becomes 30, which is Warning, while 29.9
                    // days becomes 29, which is Good.
                    var days = (int)(DateTime.Now - wu.Value).TotalDays;
                    _updates.Set($"{days} day{(days == 1 ? "" : "s")}",
                        days < 30 ? MetricState.Good : days <= 60 ? MetricState.Warning : MetricState.Danger,
                        "since the last update");
                }
                else
                {
                    _updates.Set("Unknown", MetricState.Warning, "no install history recorded");
                }
            });

            token.ThrowIfCancellationRequested();

            // Crashes.
            crashCount = EventLogService.GetBlueScreens(365).Count;
            var cc = crashCount;
            OnUi(() => _crashes.Set(cc.ToString(),
                cc == 0 ? MetricState.Good : cc <= 2 ? MetricState.Warning : MetricState.Danger,
                cc == 0 ? "none recorded" : "blue screens in the last year"));

            token.ThrowIfCancellationRequested();

            // Drivers.
            driverIssues = DriverService.GetAll().Count(d => d.HasIssue);
            var dd = driverIssues;
            OnUi(() => _drivers.Set(dd.ToString(),
                dd == 0 ? MetricState.Good : MetricState.Warning,
                dd == 0 ? "all drivers look fine" : "unsigned, old or failing"));

            token.ThrowIfCancellationRequested();

            (score, checks) = HealthScoreCalculator.Calculate();
        });

        // checks stays null unless the background work reached the final calculation, so an
        // interrupted run leaves the score hidden and the verdict unchanged.
        if (checks is null) return;
        _score = score;

        ScoreText.Text = score.ToString();
        ScoreRing.Visibility = Visibility.Visible;
        // A score of 80 is green, 50 to 79 uses the warning brush, and 49 or below uses the danger
        // brush.
        var brushKey = score >= 80 ? "SuccessBrush" : score >= 50 ? "WarningBrush" : "DangerBrush";
        // A resource reference, rather than a fixed brush, lets the colour follow any later change
        // to the named resource.
        ScoreText.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        ScoreRing.SetResourceReference(Shape.StrokeProperty, brushKey);
        // The arc depends on _score, so it is redrawn now rather than waiting for a resize.
        UpdateRing();

        VerdictText.Text = score >= 80 ? "Your PC is in good shape."
                         : score >= 50 ? "A few things could use attention."
                                       : "Several things need attention — start with the items below.";

        // When no system drive was found, totalBytes is 0, which makes this 0, and BuildAttention
        // treats 0 as unknown.
        var freePercent = totalBytes > 0 ? freeBytes * 100.0 / totalBytes : 0;
        BuildAttention(checks, junkBytes, startupCount, crashCount, driverIssues, freePercent);
    }

    /// <summary>Turns the score breakdown and other calculated findings into clickable to-do rows.</summary>
    private void BuildAttention(List<(string Name, int Possible, int Awarded, string Detail)> checks,
        long junkBytes, int startupCount, int crashCount, int driverIssues, double freePercent)
    {
        AttentionHost.Children.Clear();

        var items = new List<(string Text, string Action, string Target)>();

        // Only checks that lost points become rows, each pointing at the page TargetFor picks from
        // the check's name.
        foreach (var c in checks.Where(c => c.Awarded < c.Possible))
        {
            var target = TargetFor(c.Name);
            items.Add(($"{c.Name} — {c.Detail}", "Open", target));
        }

        // 2L << 30 is 2 GiB, a higher bar than the 1 GiB at which the Junk tile turns Warning.
        if (junkBytes > 2L << 30)
            items.Add(($"{Format.Bytes(junkBytes)} of junk files are taking up space.", "Clean up", "junk-cleaner"));
        // The tile warns from 10 programs, but a row is added only above 15.
        if (startupCount > 15)
            items.Add(($"{startupCount} programs launch at sign-in, which slows down booting.", "Review", "repair-tools"));
        if (crashCount > 0)
            items.Add(($"{Format.Count(crashCount, "blue screen")} recorded in the last year.", "Investigate", "bsod"));
        if (driverIssues > 0)
            items.Add(($"{Format.Count(driverIssues, "driver")} unsigned, out of date or failing.", "Review", "drivers"));
        // The lower bound skips the case where the drive wasn't found and the percentage is 0.
        if (freePercent > 0 && freePercent < 10)
            items.Add(("The system drive is nearly full — Windows needs headroom to update.", "See what's big", "disk-space"));

        if (items.Count == 0)
        {
            AttentionHeading.Visibility = Visibility.Collapsed;
            return;
        }

        AttentionHeading.Visibility = Visibility.Visible;
        // Score-check rows come first, so when more than eight items exist, the extra findings
        // added last are the ones dropped.
        foreach (var item in items.Take(8))
            AttentionHost.Children.Add(BuildAttentionRow(item.Text, item.Action, item.Target));
    }

    /// <summary>Best place to go to fix a given health-score check.</summary>
    private static string TargetFor(string checkName)
    {
        var name = (checkName ?? "").ToLowerInvariant();

        // The first match wins and the order matters: "Windows Update" goes to update-repair, and
        // "Disk health" skips the disk space test and reaches hardware; any name with no match
        // goes to health.
        if (name.Contains("update")) return "update-repair";
        if (name.Contains("antivirus") || name.Contains("firewall") || name.Contains("uac")) return "security";
        if (name.Contains("disk space") || name.Contains("temp")) return "junk-cleaner";
        if (name.Contains("disk health")) return "hardware";
        if (name.Contains("system file")) return "repair-tools";
        if (name.Contains("startup")) return "repair-tools";
        if (name.Contains("reboot")) return "update-repair";

        return "health";
    }

    private Border BuildAttentionRow(string text, string action, string target)
    {
        var grid = new Grid();
        // The star column lets the message wrap and fill the row, while the auto column keeps the
        // button at its natural width on the right.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new TextBlock
        {
            Text = "\uE7BA",
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        icon.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        icon.SetResourceReference(TextBlock.ForegroundProperty, "WarningBrush");

        var label = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");

        var message = new StackPanel { Orientation = Orientation.Horizontal };
        message.Children.Add(icon);
        message.Children.Add(label);

        var button = new Button
        {
            Content = action,
            Style = (Style)FindResource("SubtleButton"),
            Padding = new Thickness(12, 4, 12, 4),
            MinHeight = 28,
            FontSize = 12
        };
        // Each row's button navigates to the target captured for that row.
        button.Click += (_, _) => MainWindow.Instance.Navigate(target);
        Grid.SetColumn(button, 1);

        grid.Children.Add(message);
        grid.Children.Add(button);

        var border = new Border
        {
            Child = grid,
            Padding = new Thickness(14, 10, 10, 10),
            Margin = new Thickness(0, 0, 0, 8)
        };
        border.SetResourceReference(FrameworkElement.StyleProperty, "Card");
        return border;
    }

    /// <summary>Draws the score arc around the ring.</summary>
    private void UpdateRing()
    {
        // Using the smaller side keeps the arc circular, and half the stroke is removed on each
        // side because the stroke is centred on the shape's edge.
        var diameter = Math.Min(ScoreRing.ActualWidth, ScoreRing.ActualHeight);
        var radius = (diameter - ScoreRing.StrokeThickness) / 2;
        if (radius <= 0) return;

        var circumference = 2 * Math.PI * radius;
        // The score is clamped to the range 0 to 100, so out-of-range values draw an empty or full
        // arc.
        var filled = circumference * Math.Max(0, Math.Min(100, _score)) / 100.0;
        var unit = ScoreRing.StrokeThickness;

        // WPF measures dash lengths in multiples of StrokeThickness, hence the division by unit;
        // for a 120 px ring with a 10 px stroke, the radius is 55, the circumference is about
        // 345.6, and a score of 75 gives dashes of about 25.9 and 8.6, with the gap kept positive
        // even at 100.
        ScoreRing.StrokeDashArray = new System.Windows.Media.DoubleCollection
        {
            filled / unit,
            Math.Max(0.0001, (circumference - filled) / unit)
        };
    }

    private async void TuneUp_Click(object sender, RoutedEventArgs e)
    {
        // Declining the prompt returns before anything is cleaned.
        if (!Prompt.Confirm("Run a quick tune-up?\n\n" +
                "NorraTia will clear temporary files, browser caches and the Windows Update cache, then flush the DNS cache.\n\n" +
                "Nothing is uninstalled and no settings are changed.", "Quick tune-up"))
            return;

        // freed is summed inside the background work and read after the await for the messages.
        long freed = 0;
        await RunAsync("Running a quick tune-up", token =>
        {
            var categories = JunkCleanerService.GetCategories()
                .Where(ca => ca.Id is "temp" or "wupdate_cache" or "crash_dumps" or "wer");

            foreach (var category in categories)
            {
                token.ThrowIfCancellationRequested();
                // The empty callbacks discard the per-item output; only the returned byte counts
                // are kept.
                freed += JunkCleanerService.Clean(category, _ => { });
            }

            RepairUtilities.ClearBrowserCaches(_ => { });
            NetworkService.FlushDns(_ => { });
        });

        Prompt.Info($"Tune-up finished — {Format.Bytes(freed)} freed.", "Quick tune-up");
        SetStatus($"Quick tune-up freed {Format.Bytes(freed)}");
        // A refresh runs afterwards so the tiles and score reflect the cleaned state.
        Refresh();
    }
}
