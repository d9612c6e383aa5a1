/*
 * Shows blue-screen crashes found in the Windows event log over the last 365 days. It lists crash
 * dump files and describes the dump settings. Reload gathers all three through EventLogService
 * inside one RunAsync call, then fills the crash and dump lists and the headline. Selecting a
 * crash builds the detail text, which the copy and search buttons then use. _events keeps the last
 * loaded list, so Copy All formats the same crashes the list shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorraTia.App.Infrastructure;
using NorraTia.Services;

namespace NorraTia.App.Views
{
    /// <summary>
    /// Looks back through the Windows log for blue screens — bugchecks and the
    /// unexpected restarts that follow them — so you can find out what actually
    /// crashed instead of just that it did.
    /// </summary>
    public partial class BsodView : SectionView
    {
        /// <summary>
        /// Starts empty rather than null, so Copy All before the first load reaches the empty-list
        /// message.
        /// </summary>
        private List<BsodEvent> _events = new List<BsodEvent>();

        public BsodView()
        {
            InitializeComponent();
        }

        protected override void OnFirstShown()
        {
            Reload();
        }

        protected override void OnBusyChanged(bool busy)
        {
            // Both buttons start work that overlaps a running load, so they stay off while busy.
            RefreshButton.IsEnabled = !busy;
            CopyAllButton.IsEnabled = !busy;
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        private async void Reload()
        {
            // The headline is set before the await, so it shows while the log is read.
            HeadlineText.Text = "Checking the event log…";

            List<BsodEvent> events = null;
            List<CrashDump> dumps = null;
            string settings = null;

            // The three results are only assigned inside this work, so they stay null if it does
            // not finish.
            await RunAsync("Looking for blue screens", token =>
            {
                events = EventLogService.GetBlueScreens(365);
                dumps = EventLogService.GetCrashDumps();
                settings = EventLogService.DescribeDumpSettings();
            });

            // A null list means the lookup produced nothing, so the lists, settings text and
            // _events keep their earlier contents.
            if (events == null) return;

            _events = events;

            CrashList.ItemsSource = events.Select(e => new CrashRow { Event = e }).ToList();
            // A null dump list becomes an empty one, so the dump grid is cleared rather than left
            // stale.
            DumpList.ItemsSource = (dumps ?? new List<CrashDump>()).Select(d => new DumpRow { Dump = d }).ToList();
            DumpSettingsText.Text = settings;

            if (events.Count == 0)
            {
                HeadlineText.Text = "No blue screens in the last year";
                HeadlineText.SetResourceReference(TextBlock.ForegroundProperty, "SuccessBrush");
                DetailText.Text = "Nothing to show — Windows has not recorded a bugcheck or an unexpected shutdown in the last 365 days.";
            }
            else
            {
                // The first entry is the one reported as most recent and is preselected below.
                var last = events.First();
                HeadlineText.Text = Format.Count(events.Count, "crash") + " in the last year";
                // The colour escalates with the count: 4 or more crashes use DangerBrush, while 1
                // to 3 use WarningBrush.
                HeadlineText.SetResourceReference(TextBlock.ForegroundProperty, events.Count > 3 ? "DangerBrush" : "WarningBrush");
                // Selecting index 0 raises SelectionChanged, which fills DetailText and enables
                // Search.
                CrashList.SelectedIndex = 0;
                SetStatus("Most recent crash: " + last.Time.ToString("d MMM yyyy HH:mm"));
            }
        }

        private void CrashList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var row = CrashList.SelectedItem as CrashRow;
            // A cleared selection, for example when the list is rebound, disables Search so it
            // never runs without a crash.
            if (row == null)
            {
                DetailText.Text = "Select a crash to see what Windows recorded.";
                SearchButton.IsEnabled = false;
                return;
            }

            var ev = row.Event;
            var lines = new List<string>
            {
                "When:        " + ev.Time.ToString("dddd d MMMM yyyy, HH:mm:ss"),
                "Stop code:   " + (ev.StopCode ?? "not recorded"),
                "Known as:    " + (ev.StopName ?? "not in NorraTia's list"),
                "Reported by: " + ev.Source
            };

            // Parameters are numbered from 1, so the first array element shows as "1.".
            if (ev.Parameters != null && ev.Parameters.Length > 0)
            {
                lines.Add("");
                lines.Add("Parameters:");
                for (var i = 0; i < ev.Parameters.Length; i++)
                    lines.Add("  " + (i + 1) + ". " + ev.Parameters[i]);
            }

            if (!string.IsNullOrEmpty(ev.DumpFile))
            {
                lines.Add("");
                lines.Add("Dump file:   " + ev.DumpFile);
            }

            lines.Add("");
            lines.Add("Search for:  " + ev.SearchTerm);

            // The raw message is trimmed so leading and trailing blank lines do not pad the end of
            // the details.
            if (!string.IsNullOrWhiteSpace(ev.RawMessage))
            {
                lines.Add("");
                lines.Add("What Windows logged:");
                lines.Add(ev.RawMessage.Trim());
            }

            DetailText.Text = string.Join(Environment.NewLine, lines);
            SearchButton.IsEnabled = true;
        }

        private void CopySelected_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard failures are swallowed, and in that case no status message appears.
            try
            {
                Clipboard.SetText(DetailText.Text);
                SetStatus("Crash details copied");
            }
            catch
            {
            }
        }

        private void CopyAll_Click(object sender, RoutedEventArgs e)
        {
            // _events is only replaced by a successful load, so this reflects the last list shown.
            if (_events.Count == 0)
            {
                Prompt.Info("There are no crashes to copy.");
                return;
            }

            try
            {
                Clipboard.SetText(EventLogService.FormatBsodReport(_events));
                SetStatus("All crash details copied to the clipboard");
            }
            catch
            {
            }
        }

        private void Search_Click(object sender, RoutedEventArgs e)
        {
            var row = CrashList.SelectedItem as CrashRow;
            if (row == null) return;

            // The search term is escaped so spaces and symbols survive as one query parameter.
            var query = Uri.EscapeDataString(row.Event.SearchTerm);
            OpenExternal("https://www.bing.com/search?q=" + query);
        }

        private sealed class CrashRow
        {
            public BsodEvent Event;

            public string TimeText => Event.Time.ToString("d MMM yyyy HH:mm");

            public string Title
            {
                get
                {
                    // When both parts exist the title reads "Name  (Code)". Otherwise it uses
                    // whichever one is not null, then a fixed fallback.
                    if (!string.IsNullOrEmpty(Event.StopName) && !string.IsNullOrEmpty(Event.StopCode))
                        return Event.StopName + "  (" + Event.StopCode + ")";
                    return Event.StopName ?? Event.StopCode ?? "Unrecognized crash";
                }
            }
        }

        private sealed class DumpRow
        {
            public CrashDump Dump;

            public string Name => Dump.Name;
            public string CreatedText => Dump.Created.ToString("d MMM yyyy HH:mm");
            public string SizeText => Format.Bytes(Dump.Size);
        }
    }
}
