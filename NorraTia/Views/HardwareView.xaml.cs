using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using NorraTia.App.Infrastructure;
using NorraTia.Services;

namespace NorraTia.App.Views;

// One tab per category, each loaded in the background the first time it is
// shown and cached until the next Refresh. SMART sits in its own tab since it
// is per-drive detail with a different shape.
public partial class HardwareView : SectionView
{
    sealed class Tab
    {
        public string Name = "";
        /// <summary>
        /// Null for the "Drive health" tab despite the non-nullable type; Select never calls Load
        /// for that tab.
        /// </summary>
        public Func<List<HardwareGroup>> Load = default!;
        public ToggleButton Button = default!;
        public List<HardwareGroup>? Cached;
    }

    readonly List<Tab> _tabs = new();
    Tab? _current;
    List<DriveSmartInfo>? _smart;

    public HardwareView()
    {
        InitializeComponent();
        AddTab("Overview", HardwareService.GetOverview);
        AddTab("Processor", HardwareService.GetProcessors);
        AddTab("Memory", HardwareService.GetMemory);
        AddTab("Storage", HardwareService.GetStorage);
        AddTab("Graphics", HardwareService.GetGraphics);
        AddTab("Motherboard", HardwareService.GetMotherboard);
        AddTab("Network", HardwareService.GetNetworkAdapters);
        // No loader here; Select spots this tab by its name and goes to LoadSmart. Renaming it
        // breaks that routing.
        AddTab("Drive health", null); // filled in differently below
    }

    protected override void OnFirstShown() => Select(_tabs[0]);

    protected override void OnBusyChanged(bool busy)
    {
        RefreshButton.IsEnabled = !busy;
        ExportButton.IsEnabled = !busy;
    }

    void AddTab(string name, Func<List<HardwareGroup>>? load)
    {
        var button = new ToggleButton { Content = name, Style = (Style)FindResource("PillTab"),
            Margin = new Thickness(0, 0, 6, 0) };
        var tab = new Tab { Name = name, Load = load!, Button = button };
        // Each button captures its own tab instance.
        button.Click += (_, _) => Select(tab);
        _tabs.Add(tab);
        TabHost.Children.Add(button);
    }

    async void Select(Tab tab)
    {
        // Set before any await so a load that finishes later can tell whether the user has moved
        // to another tab.
        _current = tab;
        foreach (var t in _tabs)
            t.Button.IsChecked = t == tab;

        ContentHost.Children.Clear();
        ContentHost.Children.Add(PendingCard());

        if (tab.Name == "Drive health")
        {
            await LoadSmart();
        }
        else
        {
            if (tab.Cached is null)
            {
                // The pending card stays up. The running load ends in Select(_current) or
                // LoadSmart's redirect and so shows whichever tab is current by then.
                if (IsBusy) return; // another load is running; it shows this tab when it ends
                List<HardwareGroup>? groups = null;
                await RunAsync("Reading " + tab.Name.ToLowerInvariant(),
                    _ => groups = tab.Load!());
                // Cached only once set. A null result leaves the tab unloaded, so the next visit
                // tries again.
                tab.Cached = groups; // null when the load failed, so the next click loads it
            }
            // The user picked another tab during the load. Re-selecting it renders that tab's
            // cache or starts its own load, now that the view is idle.
            if (_current != tab) { Select(_current!); return; }
            Render(tab.Cached);
        }
    }

    static Border PendingCard()
    {
        var card = new Border { Padding = new Thickness(16) };
        card.Child = new TextBlock { Text = "Reading hardware…",
            Margin = new Thickness(4) };
        ((TextBlock)card.Child).SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        card.SetResourceReference(FrameworkElement.StyleProperty, "Card");
        return card;
    }

    // One card per group: a bold heading then a two-column label/value grid.
    void Render(List<HardwareGroup>? groups)
    {
        ContentHost.Children.Clear();
        if (groups is null || groups.Count == 0)
        {
            var empty = new TextBlock { Text = "Nothing to show for this category on this PC." };
            empty.SetResourceReference(FrameworkElement.StyleProperty, "CaptionText");
            ContentHost.Children.Add(empty);
            return;
        }
        foreach (var g in groups) ContentHost.Children.Add(BuildGroupCard(g));
    }

    Border BuildGroupCard(HardwareGroup group)
    {
        var stack = new StackPanel();
        var heading = new TextBlock { Text = group.Name };
        heading.SetResourceReference(FrameworkElement.StyleProperty, "CardTitleText");
        stack.Children.Add(heading);

        var grid = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        // Labels get a fixed 210-unit column; values take the rest and wrap.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        int row = 0;
        foreach (var fact in group.Facts)
        {
            // Blank facts are skipped, and row only advances for facts shown, so no empty grid
            // rows appear.
            if (string.IsNullOrWhiteSpace(fact.Value)) continue;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var label = new TextBlock { Text = fact.Label, FontSize = 12,
                Margin = new Thickness(0, 0, 0, 6) };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            Grid.SetRow(label, row);

            var value = new TextBlock { Text = fact.Value, FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
            value.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);

            grid.Children.Add(label);
            grid.Children.Add(value);
            row++;
        }

        stack.Children.Add(grid);
        var card = new Border { Margin = new Thickness(0, 0, 0, 14) };
        card.Child = stack;
        card.SetResourceReference(FrameworkElement.StyleProperty, "Card");
        return card;
    }

    async Task LoadSmart()
    {
        if (_smart is null)
        {
            if (IsBusy) return; // another load is running; it shows this tab when it ends
            List<DriveSmartInfo>? result = null;
            await RunAsync("Reading drive health",
                _ => result = HardwareService.GetSmart());
            // A null here leaves _smart unset, so the next visit reads the drives again.
            _smart = result; // null when the load failed
        }
        // Same redirect as Select: if another tab became current during the read, show that one
        // instead.
        if (_current is null || _current.Name != "Drive health") { if (_current is not null) Select(_current); return; }

        ContentHost.Children.Clear();
        if (_smart is null || _smart.Count == 0)
        {
            var none = new TextBlock { Text = "No drives reported SMART data. This is normal for some USB "
                + "enclosures and virtual disks." };
            none.SetResourceReference(FrameworkElement.StyleProperty, "CaptionText");
            ContentHost.Children.Add(none);
            return;
        }
        foreach (var drive in _smart) ContentHost.Children.Add(BuildSmartCard(drive));
    }

    Border BuildSmartCard(DriveSmartInfo drive)
    {
        var stack = new StackPanel();
        var heading = new TextBlock { Text = drive.DriveModel
            + (drive.IsNvme ? "  (NVMe)" : "") };
        heading.SetResourceReference(FrameworkElement.StyleProperty, "CardTitleText");
        stack.Children.Add(heading);

        // Either unsupported or an empty attribute list gets the message. The drive's own error
        // text is preferred over the generic line.
        if (!drive.SmartSupported || drive.Attributes is null || drive.Attributes.Count == 0)
        {
            var msg = new TextBlock { Text = string.IsNullOrEmpty(drive.ErrorMessage)
                ? "This drive did not return SMART data." : drive.ErrorMessage,
                Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
            msg.SetResourceReference(FrameworkElement.StyleProperty, "CaptionText");
            stack.Children.Add(msg);
        }
        else
        {
            // MaxHeight keeps a long attribute table scrolling inside its card instead of
            // stretching the page.
            var list = new ListView { Margin = new Thickness(0, 12, 0, 0), MaxHeight = 340 };
            var view = new GridView();
            view.Columns.Add(Column("Attribute", 260, nameof(SmartAttribute.Name)));
            view.Columns.Add(Column("Current", 80, nameof(SmartAttribute.Current)));
            view.Columns.Add(Column("Worst", 80, nameof(SmartAttribute.Worst)));
            view.Columns.Add(Column("Threshold", 90, nameof(SmartAttribute.Threshold)));
            view.Columns.Add(Column("Raw", 130, nameof(SmartAttribute.RawValue)));
            view.Columns.Add(Column("Status", 100, nameof(SmartAttribute.Status)));
            list.View = view;
            list.ItemsSource = drive.Attributes;
            stack.Children.Add(list);
        }

        var card = new Border { Margin = new Thickness(0, 0, 0, 14) };
        card.Child = stack;
        card.SetResourceReference(FrameworkElement.StyleProperty, "Card");
        return card;
    }

    static GridViewColumn Column(string header, double width, string path)
        => new() { Header = header, Width = width,
            DisplayMemberBinding = new Binding(path) };

    void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Only the current tab reloads now; the others reload the next time they are opened.
        foreach (var tab in _tabs) tab.Cached = null;
        _smart = null;
        if (_current is not null) Select(_current);
    }

    async void Export_Click(object sender, RoutedEventArgs e)
    {
        string? path = Prompt.SaveHtmlReport(
            "norratia-hardware-" + DateTime.Now.ToString("yyyyMMdd") + ".html");
        if (path is null) return;

        string? html = null;
        await RunAsync("Building the hardware report", _ => html = BuildReport());
        // A tab clicked during the report returned early while busy and still shows the pending
        // card, so it is selected again here.
        if (_current is not null) Select(_current); // shows a tab picked while the report was built
        if (html is null) return;

        try
        {
            System.IO.File.WriteAllText(path, html);
            SetStatus("Hardware report saved to " + path);
            if (Prompt.Confirm("Report saved.\n\nOpen it now?", "Hardware report"))
                OpenExternal(path);
        }
        catch (Exception ex)
        {
            Prompt.Error("Could not save the report: " + ex.Message);
        }
    }

    string BuildReport()
    {
        var sections = new StringBuilder();
        // The report queries every category fresh on the background thread and ignores the tab
        // caches. Its headings differ from the tab names for two categories.
        var groupSets = new[]
        {
            ("Overview", (Func<List<HardwareGroup>>)HardwareService.GetOverview),
            ("Processor", HardwareService.GetProcessors),
            ("Memory", HardwareService.GetMemory),
            ("Storage", HardwareService.GetStorage),
            ("Graphics", HardwareService.GetGraphics),
            ("Motherboard and firmware", HardwareService.GetMotherboard),
            ("Network adapters", HardwareService.GetNetworkAdapters),
        };
        foreach (var (name, load) in groupSets)
        {
            var inner = new StringBuilder();
            foreach (var group in load())
            {
                inner.Append("<h3>" + HtmlReport.Escape(group.Name) + "</h3>");
                inner.Append(HtmlReport.Facts(
                    group.Facts.Select(f => (f.Label, f.Value)).ToArray()));
            }
            sections.Append(HtmlReport.Section(name, inner.ToString()));
        }

        var smart = HardwareService.GetSmart();
        // With no SMART drives the section is left out of the report entirely.
        if (smart.Count > 0)
        {
            var inner = new StringBuilder();
            foreach (var drive in smart)
            {
                inner.Append("<h3>" + HtmlReport.Escape(drive.DriveModel) + "</h3>");
                if (drive.Attributes is null || drive.Attributes.Count == 0)
                {
                    // A null error message falls back to "No SMART data".
                    inner.Append("<p>" + HtmlReport.Escape(drive.ErrorMessage ?? "No SMART data") + "</p>");
                    continue;
                }
                inner.Append(HtmlReport.Table(
                    new[] { "Attribute", "Current", "Worst", "Threshold", "Raw", "Status" },
                    drive.Attributes.Select(a => new[]
                    {
                        a.Name,
                        a.Current.ToString(),
                        a.Worst.ToString(),
                        a.Threshold.ToString(),
                        a.RawValue.ToString(),
                        a.Status,
                    }).ToArray()));
            }
            sections.Append(HtmlReport.Section("Drive health (SMART)", inner.ToString()));
        }

        return HtmlReport.Wrap("NorraTia hardware report", sections.ToString(),
            "h3{font-size:14px;margin:18px 0 8px;font-weight:600}");
    }
}
