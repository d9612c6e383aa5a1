/*
 * Shows a checklist of report sections, each pairing a display name with a builder that returns an
 * HTML fragment from one of the system services. Generate asks for a save path first, then runs
 * the checked builders inside RunAsync. It checks for cancellation between sections and turns a
 * builder's exception into an error paragraph, so the remaining sections are still collected. The
 * fragments are wrapped into one HTML page, written to the chosen path, and optionally opened. The
 * busy state swaps which of the Generate and Cancel buttons is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using NorraTia.App.Controls;
using NorraTia.App.Infrastructure;
using NorraTia.Services;

namespace NorraTia.App.Views
{
    /// <summary>Collects sections and writes a single combined HTML report.</summary>
    public partial class SystemReportView : SectionView
    {
        /// <summary>
        /// Each checklist item carries its ReportSection as its Tag, so Generate gets the builders
        /// straight back from the checked items.
        /// </summary>
        private sealed class ReportSection
        {
            public string Id = "";
            public string Name = "";
            public string Description = "";
            public bool DefaultOn;
            /// <summary>
            /// Suppressed with null! because every instance is created through S, which always sets
            /// Build.
            /// </summary>
            public Func<string> Build = null!;
        }

        private readonly List<ReportSection> _sections;

        public SystemReportView()
        {
            InitializeComponent();
            // This list sets the checklist's contents and order; the ports, events and power
            // sections start unticked and all others start ticked.
            _sections = new List<ReportSection>
            {
                S("summary", "Summary", "Windows version, machine name, uptime.", true, BuildSummary),
                S("health", "Health score", "The ten weighted checks and what each scored.", true, BuildHealth),
                S("hardware", "Hardware", "CPU, memory, storage, graphics, motherboard, network.", true, BuildHardware),
                S("smart", "Drive health", "SMART attributes for every drive that reports them.", true, BuildSmart),
                S("security", "Security", "Activation, firewall, antivirus, UAC, Secure Boot, BitLocker.", true, BuildSecurity),
                S("ports", "Listening ports", "Which programs are accepting network connections.", false, BuildPorts),
                S("drivers", "Drivers", "Installed drivers, highlighting the problem ones.", true, BuildDrivers),
                S("storage", "Storage usage", "Space used and free on every fixed drive.", true, BuildStorage),
                S("startup", "Startup programs", "What launches when you sign in.", true, BuildStartup),
                S("crashes", "Recent crashes", "Blue screens recorded in the last year.", true, BuildCrashes),
                S("events", "Recent errors", "Errors and warnings from the last seven days.", false, BuildEvents),
                S("power", "Power", "Battery health and the active power plan.", false, BuildPower)
            };
            // Tag = s links each check box back to its section, and DefaultOn supplies the initial
            // tick.
            SectionList.SetItems(_sections, s => new CheckItem
            {
                Group = "Report sections",
                Name = s.Name,
                Description = s.Description,
                Tag = s,
                IsChecked = s.DefaultOn
            });
            Log.Muted("Pick the sections you want, then choose Generate report.");
        }

        private static ReportSection S(string id, string name, string description, bool on, Func<string> build)
            => new ReportSection { Id = id, Name = name, Description = description, DefaultOn = on, Build = build };

        /// <summary>
        /// Exactly one of the two buttons is enabled at any time: Generate when idle, Cancel while
        /// a report is being built.
        /// </summary>
        protected override void OnBusyChanged(bool busy)
        {
            GenerateButton.IsEnabled = !busy;
            CancelButton.IsEnabled = busy;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => Cancel();

        private async void Generate_Click(object sender, RoutedEventArgs e)
        {
            // TagAs recovers the ReportSection stored as the Tag in the constructor.
            var chosen = SectionList.CheckedItems.Select(i => i.TagAs<ReportSection>()).ToList();
            if (chosen.Count == 0)
            {
                Prompt.Info("Tick at least one section to include.");
                return;
            }

            // The path is chosen before any collection starts, so backing out of the dialog costs
            // nothing. The default name carries a yyyyMMdd-HHmm stamp, so reports made in
            // different minutes get different default names.
            string? path = Prompt.SaveHtmlReport("norratia-system-report-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".html");
            if (path == null) return;

            Log.Clear();
            Log.WriteHeading("Building the report");

            // Stays null if the lambda stops before reaching its last assignment, for example when
            // cancellation throws between sections; the check after RunAsync then skips saving.
            string? html = null;
            await RunAsync("Building the system report", ct =>
            {
                var body = new StringBuilder();
                foreach (var s in chosen)
                {
                    // Cancellation is checked only between sections, so a slow builder finishes
                    // before a cancel request takes effect.
                    ct.ThrowIfCancellationRequested();
                    Log.Write("Collecting " + s.Name.ToLowerInvariant() + "...");
                    // The try covers each section separately, so one failing builder costs only
                    // its own section. The exception text is escaped because it is placed inside
                    // HTML.
                    try
                    {
                        body.Append(HtmlReport.Section(s.Name, s.Build()));
                    }
                    catch (Exception ex)
                    {
                        Log.Error("  " + s.Name + " failed: " + ex.Message);
                        body.Append(HtmlReport.Section(s.Name, "<p class=\"bad\">This section could not be collected: " + HtmlReport.Escape(ex.Message) + "</p>"));
                    }
                }
                // extraStyle styles the h3 subheadings that the hardware, SMART, driver and power
                // builders emit.
                html = HtmlReport.Wrap("NorraTia system report", body.ToString(),
                    extraStyle: "h3{font-size:14px;margin:18px 0 8px;font-weight:600}");
            });

            if (html == null) return;

            try
            {
                // Any write failure lands in the catch and is shown in a dialog; the success
                // messages and the open prompt are then skipped.
                System.IO.File.WriteAllText(path, html);
                Log.Success("Report saved to " + path);
                SetStatus("System report saved to " + path);
                if (Prompt.Confirm("Report saved.\n\nOpen it now?", "System report"))
                    OpenExternal(path);
            }
            catch (Exception ex)
            {
                Prompt.Error("Could not save the report: " + ex.Message);
            }
        }

        // ---------------------------------------------------------------
        // Section builders. Each returns an HTML fragment.
        // ---------------------------------------------------------------

        private static string BuildSummary()
        {
            // The "f" format gives the culture's long date with short time for both the boot time
            // and the generation time.
            return HtmlReport.Facts(
                ("Windows", OsInfo.FullVersionString),
                ("Build", OsInfo.BuildNumber.ToString()),
                ("Computer name", Environment.MachineName),
                ("Signed in as", Environment.UserName),
                ("Uptime", OsInfo.GetUptimeString()),
                ("Booted", OsInfo.BootTime.ToString("f")),
                ("Architecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"),
                ("Report generated", DateTime.Now.ToString("f")));
        }

        private static string BuildHealth()
        {
            var (score, checks) = HealthScoreCalculator.Calculate();
            string headline = "<p class=\"score\">" + score + "<span>/100</span></p>";
            // Points are shown as awarded over possible, so 7 of 10 appears as "7 / 10".
            string table = HtmlReport.Table(
                new[] { "Check", "Points", "Detail" },
                checks.Select(c => new[] { c.Name, c.Awarded + " / " + c.Possible, c.Detail }).ToArray());
            return headline + table;
        }

        private static string BuildHardware()
        {
            var sb = new StringBuilder();
            // Each category becomes an h3, and within it every group gets a bold name followed by
            // its facts table, in this fixed order.
            var groups = new List<(string Title, List<HardwareGroup> Items)>
            {
                ("Overview", HardwareService.GetOverview()),
                ("Processor", HardwareService.GetProcessors()),
                ("Memory", HardwareService.GetMemory()),
                ("Storage", HardwareService.GetStorage()),
                ("Graphics", HardwareService.GetGraphics()),
                ("Motherboard and firmware", HardwareService.GetMotherboard()),
                ("Network adapters", HardwareService.GetNetworkAdapters()),
            };
            foreach (var (title, items) in groups)
            {
                sb.Append("<h3>" + HtmlReport.Escape(title) + "</h3>");
                foreach (var g in items)
                {
                    sb.Append("<p><strong>" + HtmlReport.Escape(g.Name) + "</strong></p>");
                    // Converts the group's facts to label/value tuples, the form Facts takes.
                    sb.Append(HtmlReport.Facts(g.Facts.Select(f => (f.Label, f.Value)).ToArray()));
                }
            }
            return sb.ToString();
        }

        private static string BuildSmart()
        {
            var drives = HardwareService.GetSmart();
            // With no drives the section is a single paragraph; a drive without attributes shows
            // its error message, or "No data", and gets no table.
            if (drives.Count == 0)
                return "<p>No drive reported SMART data.</p>";

            var sb = new StringBuilder();
            foreach (var d in drives)
            {
                sb.Append("<h3>" + HtmlReport.Escape(d.DriveModel) + "</h3>");
                if (d.Attributes == null || d.Attributes.Count == 0)
                {
                    sb.Append("<p>" + HtmlReport.Escape(d.ErrorMessage ?? "No data") + "</p>");
                    continue;
                }
                sb.Append(HtmlReport.Table(
                    new[] { "Attribute", "Current", "Worst", "Threshold", "Raw", "Status" },
                    d.Attributes.Select(a => new[]
                    {
                        a.Name, a.Current.ToString(), a.Worst.ToString(), a.Threshold.ToString(),
                        a.RawValue.ToString(), a.Status
                    }).ToArray()));
            }
            return sb.ToString();
        }

        private static string BuildSecurity()
        {
            // A null detail becomes an empty cell instead of passing null into the table.
            var checks = SecurityService.RunChecks();
            return HtmlReport.Table(
                new[] { "Check", "Status", "Detail" },
                checks.Select(c => new[] { c.Name, c.Value, c.Detail ?? "" }).ToArray());
        }

        private static string BuildPorts()
        {
            var ports = SecurityService.GetListeningPorts();
            return HtmlReport.Table(
                new[] { "Protocol", "Local address", "Process", "PID", "Note" },
                ports.Select(p => new[] { p.Protocol, p.LocalAddress, p.ProcessName, p.Pid.ToString(), p.RiskNote ?? "" }).ToArray());
        }

        private static string BuildDrivers()
        {
            var drivers = DriverService.GetAll();
            // When any driver has an issue, it appears twice: once in the issues table with its
            // issue text, and again in the full list. With 180 drivers and 2 problems the summary
            // reads "180 drivers installed, 2 with issues."
            var issues = drivers.Where(d => d.HasIssue).ToList();
            var sb = new StringBuilder();
            sb.Append("<p>" + drivers.Count + " drivers installed, " + issues.Count + " with issues.</p>");
            if (issues.Count > 0)
            {
                sb.Append("<h3>Drivers with issues</h3>");
                sb.Append(HtmlReport.Table(
                    new[] { "Device", "Version", "Date", "Signed by", "Issue" },
                    issues.Select(d => new[] { d.DeviceName, d.DriverVersion, d.DriverDateText, d.Signer, d.Issue }).ToArray()));
            }
            sb.Append("<h3>All drivers</h3>");
            sb.Append(HtmlReport.Table(
                new[] { "Device", "Class", "Version", "Date", "Signed by" },
                drivers.Select(d => new[] { d.DeviceName, d.DeviceClass, d.DriverVersion, d.DriverDateText, d.Signer }).ToArray()));
            return sb.ToString();
        }

        private static string BuildStorage()
        {
            // The Used column joins size and a whole-number percent; a UsedPercent of 42.6 formats
            // as "43%".
            var drives = DiskService.GetFixedDrives();
            return HtmlReport.Table(
                new[] { "Drive", "Label", "Type", "File system", "Used", "Free", "Total" },
                drives.Select(d => new[]
                {
                    d.Letter, d.Label, d.MediaType, d.FileSystem,
                    Format.Bytes(d.UsedBytes) + " (" + d.UsedPercent.ToString("0") + "%)",
                    Format.Bytes(d.FreeBytes), Format.Bytes(d.TotalBytes)
                }).ToArray());
        }

        private static string BuildStartup()
        {
            var entries = StartupService.GetAll();
            return HtmlReport.Table(
                new[] { "Name", "Command", "Scope", "State" },
                entries.Select(s => new[] { s.Name, s.Command, s.Hive, s.Enabled ? "Enabled" : "Disabled" }).ToArray());
        }

        private static string BuildCrashes()
        {
            // Looks back 365 days to match the "last year" wording; an empty result gives a
            // success paragraph instead of an empty table.
            var events = EventLogService.GetBlueScreens(daysBack: 365);
            if (events.Count == 0)
                return "<p class=\"ok\">No blue screens recorded in the last year.</p>";
            return HtmlReport.Table(
                new[] { "When", "Stop code", "Name", "Dump file" },
                events.Select(c => new[] { c.Time.ToString("g"), c.StopCode ?? "", c.StopName ?? "", c.DumpFile ?? "" }).ToArray());
        }

        private static string BuildEvents()
        {
            // The seven-day window matches the empty-result message below.
            var rows = EventLogService.Query(EventFilter.ErrorsAndWarnings, TimeSpan.FromDays(7), 200);
            if (rows.Count == 0)
                return "<p class=\"ok\">No errors logged in the last seven days.</p>";
            return HtmlReport.Table(
                new[] { "Time", "Source", "ID", "Log", "Message" },
                rows.Select(e => new[] { e.Time.ToString("g"), e.Source, e.EventId.ToString(), e.LogName, e.ShortMessage }).ToArray());
        }

        private static string BuildPower()
        {
            var battery = PowerService.GetBattery();
            var plans = PowerService.GetPowerPlans();
            var sb = new StringBuilder();
            // Battery facts appear only when a battery is present. Health falls back to "Unknown"
            // when no percentage is available.
            if (battery.Present)
            {
                sb.Append(HtmlReport.Facts(
                    ("Charge", battery.ChargePercent.ToString() + "%"),
                    ("Status", battery.Status),
                    ("Chemistry", battery.Chemistry),
                    ("Design capacity", battery.DesignCapacity + " mWh"),
                    ("Full charge capacity", battery.FullChargeCapacity + " mWh"),
                    ("Health", battery.HealthPercent.HasValue ? battery.HealthPercent.Value + "% of design" : "Unknown")));
            }
            else
            {
                sb.Append("<p>No battery detected.</p>");
            }
            sb.Append("<h3>Power plans</h3>");
            // Inactive plans get an empty Active cell, so only the active plan reads "Yes".
            sb.Append(HtmlReport.Table(
                new[] { "Plan", "Active", "GUID" },
                plans.Select(p => new[] { p.Name, p.IsActive ? "Yes" : "", p.Guid }).ToArray()));
            // Fast startup and hibernation are reported whether or not a battery was found.
            sb.Append(HtmlReport.Facts(
                ("Fast startup", PowerService.IsFastStartupEnabled() ? "Enabled" : "Disabled"),
                ("Hibernation", PowerService.IsHibernateEnabled() ? "Available" : "Off")));
            return sb.ToString();
        }
    }
}
