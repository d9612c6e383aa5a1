/*
 * Searches file and folder names on the fixed drives using an in-memory FastFindIndex. The index
 * is built on the first non-empty search and reused after that. Typing restarts a 250 ms timer
 * whose tick runs Search, so a burst of keystrokes leads to one search, while the option
 * checkboxes search at once. Search builds the index if needed and runs the query inside RunAsync
 * with a cancellation token, then fills the result list with Row wrappers, capped at MaxResults.
 * Rebuild drops the index so the next search reads the drives again, and the result actions open
 * or copy the selected item's path.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using NorraTia.App.Infrastructure;
using NorraTia.Services;

namespace NorraTia.App.Views
{
    public partial class FastFindView : SectionView
    {
        /// <summary>Caps the result list so it stays usable at any index size; past this the
        /// query should be narrowed instead of scrolling through millions of rows.</summary>
        private const int MaxResults = 5000;

        /// <summary>
        /// Null until the first search builds it, and null again after Rebuild; Search tests it to
        /// decide whether this run is a build.
        /// </summary>
        private FastFindIndex _index;
        private readonly DispatcherTimer _debounce;
        /// <summary>
        /// The trimmed query whose results are on screen: empty after the box is cleared, null
        /// after Rebuild. Search compares it with the box afterward to catch text typed during a
        /// run.
        /// </summary>
        private string _shownQuery;

        public FastFindView()
        {
            InitializeComponent();
            _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            // Stopping first makes each tick one-shot, so the timer fires once per pause in typing
            // instead of every 250 ms.
            _debounce.Tick += (s, e) => { _debounce.Stop(); Search(); };
            Log.Muted("Type to search. The index is built the first time you search and is a snapshot — use Rebuild index to pick up files created since.");
        }

        protected override void OnBusyChanged(bool busy)
        {
            RebuildButton.IsEnabled = !busy;
            CancelButton.IsEnabled = busy;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { Log.Warn("Canceling..."); Cancel(); }

        private void Query_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Restarting on every change moves the search to 250 ms after the last keystroke, so
            // typing four characters quickly gives one search, not four.
            _debounce.Stop();
            _debounce.Start();
        }

        private void Option_Changed(object sender, RoutedEventArgs e) { Search(); }

        private void Rebuild_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the index makes Search treat its next run as a build. If the query box is
            // empty, Search returns early and the rebuild waits for the next non-empty query.
            _index = null;
            _shownQuery = null;
            Log.Clear();
            Search();
        }

        private FastFindOptions Options()
        {
            return new FastFindOptions
            {
                IncludeFiles = FilesBox.IsChecked == true,
                IncludeFolders = FoldersBox.IsChecked == true,
                MatchFullPath = PathBox.IsChecked == true
            };
        }

        /// <summary>Runs the search for the current query. Builds the index first if needed —
        /// that is the one slow step, and it is reported as such. Debounced so it does not run on
        /// every keystroke.</summary>
        private async void Search()
        {
            // A tick that arrives while a build or search is running is dropped here. The check at
            // the end of that run restarts the timer if the text has moved on.
            if (IsBusy) return;
            string query = QueryBox.Text.Trim();
            if (query.Length == 0)
            {
                // An empty query clears the results without touching the index, so clearing the
                // box never triggers a build.
                ResultList.ItemsSource = null;
                ResultHeader.Text = "Results";
                _shownQuery = "";
                return;
            }

            FastFindOptions options = Options();
            // Captured before RunAsync so the heading, the progress label and the summary
            // afterward all agree on whether this run built the index.
            bool building = _index == null;
            if (building)
            {
                Log.WriteHeading("Building the index");
                Log.Muted("Every name on your fixed drives, read once and kept in memory.");
            }

            List<FoundFile> found = null;
            bool truncated = false;
            await RunAsync(building ? "Indexing drives" : "Searching", delegate(System.Threading.CancellationToken token)
            {
                if (_index == null)
                    _index = FastFindIndex.Build(null, token, message => OnUi(() => Log.Write(message)));
                found = _index.Search(query, options, MaxResults, token);
                // Reaching the cap counts as truncated, so a query with exactly 5000 matches is
                // also reported as cut off.
                truncated = found.Count >= MaxResults;
            });

            if (building && _index != null)
            {
                Log.Success(_index.TotalCount.ToString("n0") + " items indexed in " + Format.Duration(_index.BuildTime));
                SummaryText.Text = _index.TotalCount.ToString("n0") + " items indexed";
            }
            // found stays null unless the delegate got as far as assigning it, for example after a
            // cancel; the earlier results then stay on screen.
            if (found == null) return;

            var rows = new List<Row>(found.Count);
            foreach (FoundFile hit in found) rows.Add(new Row { File = hit });
            ResultList.ItemsSource = rows;
            ResultHeader.Text = truncated
                ? "Results — first " + MaxResults.ToString("n0") + ", narrow the search to see fewer"
                : "Results — " + Format.Count(found.Count, "match", "matches");
            _shownQuery = query;

            // If the text changed while this search ran, run again rather than showing stale results.
            if (QueryBox.Text.Trim() != _shownQuery)
            {
                _debounce.Stop();
                _debounce.Start();
            }
        }

        // ---------------------------------------------------------- result actions

        private Row Current { get { return ResultList.SelectedItem as Row; } }

        /// <summary>
        /// Passing null event args works because OpenFolder_Click reads only the selection.
        /// </summary>
        private void ResultList_MouseDoubleClick(object sender, MouseButtonEventArgs e) { OpenFolder_Click(sender, null); }

        /// <summary>Opens the containing folder with the item highlighted — the useful
        /// destination for "find the installer", which is never where you want to run it from.</summary>
        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            Row r = Current;
            if (r == null) { Prompt.Info("Select a result first."); return; }
            try
            {
                // Items may have been deleted or moved since the index was taken, so existence is
                // checked before the path is handed to Explorer.
                bool exists = r.File.IsDirectory ? System.IO.Directory.Exists(r.Path) : System.IO.File.Exists(r.Path);
                if (!exists) { Prompt.Info("That item is no longer there. The index is a snapshot — choose Rebuild index to refresh it."); return; }
                // The /select switch opens the parent folder with the item highlighted; the path
                // is quoted so spaces do not split the argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "explorer.exe", Arguments = "/select,\"" + r.Path + "\"", UseShellExecute = true });
            }
            catch (Exception ex) { Prompt.Error("Could not open that location.\n\n" + ex.Message); }
        }

        private void CopyPath_Click(object sender, RoutedEventArgs e)
        {
            Row r = Current;
            if (r == null) { Prompt.Info("Select a result first."); return; }
            try { Clipboard.SetText(r.Path); SetStatus("Copied " + r.Name); }
            catch (Exception ex) { Prompt.Error("Could not write to the clipboard.\n\n" + ex.Message); }
        }

        /// <summary>
        /// Wraps a FoundFile for binding and turns its size and date into display text.
        /// </summary>
        private sealed class Row
        {
            public FoundFile File;
            public string Name { get { return File.Name; } }
            public string Folder { get { return File.Folder; } }
            public string Path { get { return File.Path; } }
            public string SizeText { get { return File.IsDirectory ? "Folder" : Format.Bytes(File.Size); } }
            /// <summary>
            /// A DateTime.MinValue date shows as an empty cell rather than a year-one date.
            /// </summary>
            public string ModifiedText { get { return File.Modified == DateTime.MinValue ? "" : File.Modified.ToString("d MMM yyyy HH:mm"); } }
        }
    }
}
