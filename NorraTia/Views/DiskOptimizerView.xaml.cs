/*
 * Lists the fixed drives and lets the user analyze or optimize the selected drive, optimize all of
 * them, or switch the scheduled optimize task on or off. Reload and the schedule toggle run on the
 * UI thread. Analyze and optimize run through RunAsync, which drives OnBusyChanged. Button
 * enabling combines two inputs, whether a row is selected and whether work is running, so both
 * selection changes and busy changes go through UpdateSelectionButtons.
 */
using System;
using System.Linq;
using System.Windows;
using NorraTia.Services;
using NorraTia.App.Infrastructure;

namespace NorraTia.App.Views
{
    /// <summary>
    /// Fragmentation, TRIM, and the scheduled optimize task.
    /// </summary>
    public partial class DiskOptimizerView : SectionView
    {
        private sealed class Row
        {
            public DriveEntry Drive;
            public string Letter { get { return Drive.Letter; } }
            public string Label { get { return Drive.Label; } }
            public string MediaType { get { return Drive.MediaType; } }
            public string FileSystem { get { return Drive.FileSystem; } }
            public string UsageText
            {
                get
                {
                    // The percent is rounded to whole numbers, so 73.6 shows as "74%".
                    return Format.Bytes(Drive.UsedBytes) + " of " + Format.Bytes(Drive.TotalBytes) +
                           "  (" + Drive.UsedPercent.ToString("0") + "%)";
                }
            }
        }

        public DiskOptimizerView()
        {
            InitializeComponent();
        }

        protected override void OnFirstShown()
        {
            Reload();
        }

        protected override void OnBusyChanged(bool busy)
        {
            RefreshButton.IsEnabled = !busy;
            OptimizeAllButton.IsEnabled = !busy;
            UpdateSelectionButtons();
        }

        private void UpdateSelectionButtons()
        {
            // Needed by both the busy and selection handlers: each alone would re-enable the
            // buttons while the other condition still forbids it.
            bool selected = DriveList.SelectedItem != null && !IsBusy;
            AnalyzeButton.IsEnabled = selected;
            OptimizeButton.IsEnabled = selected;
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        private void Reload()
        {
            // Runs synchronously on the UI thread, not through RunAsync, so the busy state doesn't
            // change during a refresh.
            var drives = DiskService.GetFixedDrives();
            DriveList.ItemsSource = drives.Select(d => new Row { Drive = d }).ToList();

            try
            {
                // If the scheduled task state cannot be read, the checkbox keeps whatever it
                // showed before.
                ScheduleCheck.IsChecked = DiskService.IsScheduledOptimizationOn();
            }
            catch { }

            Log.WriteHeading("Drives");
            foreach (var d in drives)
            {
                Log.Write("  " + d.Letter + "  " + d.MediaType + "  " +
                          Format.Bytes(d.FreeBytes) + " free of " + Format.Bytes(d.TotalBytes));
            }
        }

        private void DriveList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateSelectionButtons();
        }

        private DriveEntry Selected
        {
            get
            {
                var row = DriveList.SelectedItem as Row;
                return row == null ? null : row.Drive;
            }
        }

        private async void Analyze_Click(object sender, RoutedEventArgs e)
        {
            // The drive is taken before awaiting, so changing the selection mid-run does not
            // change which drive is worked on.
            var drive = Selected;
            if (drive == null) return;

            Log.WriteHeading("Analyzing " + drive.Letter);
            await RunAsync("Analyzing " + drive.Letter, delegate(System.Threading.CancellationToken token)
            {
                DiskService.GetFragmentation(drive.Letter, Log.Sink);
            });
        }

        private async void Optimize_Click(object sender, RoutedEventArgs e)
        {
            var drive = Selected;
            if (drive == null) return;

            // IsSsd decides only the wording here. Which operation actually runs is left to
            // DiskService.Optimize.
            string what = drive.IsSsd
                ? "send TRIM to " + drive.Letter + " (solid-state)"
                : "defragment " + drive.Letter + " (mechanical), which can take a long time";

            if (!Prompt.Confirm("NorraTia will " + what + ".\n\nContinue?", "Optimize drive")) return;

            Log.WriteHeading("Optimizing " + drive.Letter);
            await RunAsync("Optimizing " + drive.Letter, delegate(System.Threading.CancellationToken token)
            {
                DiskService.Optimize(drive, Log.Sink);
            });
        }

        private async void OptimizeAll_Click(object sender, RoutedEventArgs e)
        {
            // The drive list is queried again rather than taken from the list on screen, so drives
            // added since the last refresh are included.
            var drives = DiskService.GetFixedDrives();
            if (drives.Count == 0) return;

            if (!Prompt.Confirm("Optimize all " + drives.Count + " fixed drive(s)?\n\nSolid-state drives get TRIM; mechanical drives are defragmented, which can take a long time.",
                    "Optimize all drives"))
                return;

            Log.WriteHeading("Optimizing every drive");
            await RunAsync("Optimizing drives", delegate(System.Threading.CancellationToken token)
            {
                foreach (var d in drives)
                {
                    // The token isn't passed to Optimize, so a cancel takes effect only between
                    // drives, once the current drive has finished.
                    token.ThrowIfCancellationRequested();
                    Log.Write(d.Letter);
                    DiskService.Optimize(d, Log.Sink);
                }
            });
        }

        private void Schedule_Click(object sender, RoutedEventArgs e)
        {
            // Read after the click has already toggled the box, so it reflects the state the user
            // asked for.
            bool on = ScheduleCheck.IsChecked == true;
            Log.WriteHeading(on ? "Enabling scheduled optimization" : "Disabling scheduled optimization");
            DiskService.SetScheduledOptimization(on, Log.Sink);
        }
    }
}
