/*
 * Shows which app Windows currently uses for each file type and web link, and compares that
 * against a saved snapshot. Reload reads the current associations, the snapshot and its date off
 * the UI thread, then pairs each current entry with its snapshot entry by extension. Each pair
 * becomes a Row, and _rows is the single list that the filter, the Save button and the Restore
 * button all read. Saving writes every row's current association and then reloads, so the changed
 * flags are worked out again. Restoring passes only the changed rows' snapshot entries on to
 * FileAssociations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using NorraTia.Services;
using NorraTia.App.Infrastructure;

namespace NorraTia.App.Views
{
    /// <summary>
    /// Who opens what: which file types and web links Windows currently hands to which
    /// app, and the ability to take a picture of that and put it back later.
    /// </summary>
    public partial class DefaultProgramsView : SectionView
    {
        /// <summary>
        /// One list line: the association as it is now, plus the snapshot entry for the same
        /// extension, or null when the snapshot has none.
        /// </summary>
        private sealed class Row
        {
            public AssociationInfo Current;
            public AssociationInfo Snapshot;

            public string Extension { get { return Current.Extension; } }
            public string AppName { get { return Current.AppName; } }
            public string ProgId { get { return Current.ProgId; } }

            /// <summary>
            /// Only the ProgId decides, ignoring case, so "TxtFile" against "txtfile" counts as
            /// unchanged even if the display names differ. With no snapshot entry the row is never
            /// changed, which keeps it out of the filter and out of Restore.
            /// </summary>
            public bool Changed
            {
                get
                {
                    if (Snapshot == null) return false;
                    return !string.Equals(Snapshot.ProgId, Current.ProgId, StringComparison.OrdinalIgnoreCase);
                }
            }

            public string ChangeText
            {
                get
                {
                    // Empty rather than "unchanged" when there is nothing to compare against.
                    // Otherwise the old app name is shown, falling back to the old ProgId when no
                    // name was stored.
                    if (Snapshot == null) return "";
                    if (!Changed) return "unchanged";
                    return "was " + (Snapshot.AppName ?? Snapshot.ProgId);
                }
            }

            public Brush ChangeBrush
            {
                get
                {
                    // Application.Current can be null, and the resource may be missing or not a
                    // Brush, so gray is the fallback in both cases.
                    var app = Application.Current;
                    object brush = app != null ? app.TryFindResource(Changed ? "WarningBrush" : "TextTertiaryBrush") : null;
                    return (brush as Brush) ?? Brushes.Gray;
                }
            }
        }

        /// <summary>
        /// Replaced as a whole on each reload and never edited in place, so the filter and the
        /// Restore button always see one consistent set.
        /// </summary>
        private List<Row> _rows = new List<Row>();

        public DefaultProgramsView()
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
            SaveButton.IsEnabled = !busy;
            RestoreButton.IsEnabled = !busy;
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) { Reload(); }
        private void Filter_Changed(object sender, RoutedEventArgs e) { ApplyFilter(); }

        private async void Reload()
        {
            DateTime? taken = null;
            List<AssociationInfo> current = null;
            List<AssociationInfo> snapshot = null;

            // The three reads share one background run. The locals are captured by the delegate
            // and read after the await.
            await RunAsync("Reading default apps", delegate(System.Threading.CancellationToken token)
            {
                current = FileAssociations.GetCurrentAssociations() ?? new List<AssociationInfo>();
                snapshot = FileAssociations.LoadSnapshot();
                taken = FileAssociations.GetSnapshotDate();
            });

            // The delegate always leaves current non-null, so it is null here only if the work
            // never got as far as assigning it.
            if (current == null) return;

            // Duplicate extensions in the snapshot collapse to their first entry, matched without
            // regard to case, so ".PDF" finds a ".pdf" snapshot row.
            var byExtension = (snapshot ?? new List<AssociationInfo>())
                .GroupBy(a => a.Extension, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            _rows = current.Select(a =>
            {
                AssociationInfo snap;
                // A null extension is looked up as "", so it finds nothing unless the snapshot has
                // an empty extension. snap stays null when there is no match.
                byExtension.TryGetValue(a.Extension ?? "", out snap);
                return new Row { Current = a, Snapshot = snap };
            }).ToList();

            ApplyFilter();

            // For example, 40 rows with 3 ProgIds differing from the snapshot gives "· 3 changed
            // since".
            int changed = _rows.Count(r => r.Changed);
            SnapshotText.Text = taken.HasValue
                ? "Snapshot from " + taken.Value.ToString("d MMM yyyy HH:mm") +
                  (changed > 0 ? " · " + changed + " changed since" : " · nothing changed since")
                : "No snapshot saved yet";

            Log.WriteHeading("Default apps");
            Log.Write(Format.Count(_rows.Count, "file type and protocol") + " checked.");
            if (changed > 0)
            {
                Log.Warn(changed + " have changed since the snapshot:");
                foreach (var r in _rows.Where(r => r.Changed))
                    Log.Muted("  " + r.Extension + ": " + r.ChangeText + " → " + r.AppName);
            }
            else if (taken.HasValue)
            {
                Log.Success("Nothing has changed since the snapshot was taken.");
            }
            else
            {
                Log.Muted("Save a snapshot now so NorraTia can tell you if anything changes later.");
            }
        }

        private void ApplyFilter()
        {
            bool onlyChanged = OnlyChanged.IsChecked == true;
            // The filtered view is a fresh copy. The unfiltered view hands over _rows itself.
            AssociationList.ItemsSource = onlyChanged ? _rows.Where(r => r.Changed).ToList() : _rows;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Every row is saved, including rows the "only changed" filter is hiding.
                var current = _rows.Select(r => r.Current).ToList();
                FileAssociations.SaveSnapshot(current);
                Log.Success("Snapshot saved. NorraTia will flag anything that changes from here.");
                // Not reached if SaveSnapshot throws, so a failed save leaves the list and log as
                // they were.
                Reload();
            }
            catch (Exception ex)
            {
                Prompt.Error("Could not save the snapshot: " + ex.Message, "NorraTia");
            }
        }

        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            // The snapshot is read again here, but which rows count as changed still comes from
            // _rows as of the last reload.
            var snapshot = FileAssociations.LoadSnapshot();
            if (snapshot == null || snapshot.Count == 0)
            {
                Prompt.Info("There is no snapshot to restore. Save one first.", "NorraTia");
                return;
            }

            var changed = _rows.Where(r => r.Changed).ToList();
            if (changed.Count == 0)
            {
                Prompt.Info("Nothing has changed since the snapshot.", "NorraTia");
                return;
            }

            if (!Prompt.Confirm(
                    Format.Count(changed.Count, "file type") + " changed since the snapshot.\n\n" +
                    "Windows will not let any tool set these silently, so NorraTia opens the " +
                    "Windows 'Default apps' page for each one and tells you what to pick.\n\n" +
                    "Continue?",
                    "Restore defaults"))
                return;

            Log.WriteHeading("Restoring default apps");
            // Restore from the snapshot, but only for the ones that changed.
            FileAssociations.RestoreAssociations(changed.Select(r => r.Snapshot).ToList(), Log.Sink);
        }

        private void OpenSettings_Click(object sender, RoutedEventArgs e)
        {
            SectionView.OpenExternal("ms-settings:defaultapps");
        }
    }
}
