/*
 * Collects files to shred in a row list and overwrites them through ShredderService with a chosen
 * method; it can also overwrite the free space on a fixed drive. Files come from the file picker,
 * a picked folder or drag-and-drop, and folders are expanded recursively. Every path goes through
 * AddPaths, which drops duplicates and missing paths and records each size, and then RefreshList
 * re-binds the list and the summary. Shredding asks for confirmation first and works on a copy of
 * the rows inside RunAsync. Afterwards it removes only the rows whose files are gone, so failures
 * stay listed for another try.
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
    public partial class FileShredderView : SectionView
    {
        /// <summary>
        /// The single source for the list view, the summary and the Shred button state. It is a
        /// plain List, so every change must be followed by RefreshList.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();

        public FileShredderView()
        {
            InitializeComponent();
            MethodBox.ItemsSource = ShredderService.GetMethods();
            MethodBox.SelectedIndex = 0;
            // Only drive letters are listed; Wipe_Click reads the selected letter back as text.
            WipeDriveBox.ItemsSource = DiskService.GetFixedDrives().Select(d => d.Letter).ToList();
            if (WipeDriveBox.Items.Count > 0) WipeDriveBox.SelectedIndex = 0;
            Log.Muted("Add the files you want gone for good, pick a method, then shred.");
        }

        protected override void OnBusyChanged(bool busy)
        {
            // Shred needs the view to be idle and the list to be non-empty. RefreshList applies
            // the same rule when the list changes while idle.
            ShredButton.IsEnabled = !busy && _rows.Count > 0;
            CancelButton.IsEnabled = busy;
            WipeButton.IsEnabled = !busy;
        }

        // ---------------------------------------------------------- building the list

        private void AddFiles_Click(object sender, RoutedEventArgs e)
        {
            string[] files = Prompt.PickFiles("Choose files to shred", "All files (*.*)|*.*", true);
            if (files != null) AddPaths(files);
        }

        private void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            string folder = Prompt.PickFolder("Choose a folder — every file inside is added");
            if (folder == null) return;
            try
            {
                // The recursive listing can throw on a folder it cannot read. In that case the
                // whole folder is skipped with an error instead of being partly added.
                AddPaths(System.IO.Directory.GetFiles(folder, "*", System.IO.SearchOption.AllDirectories));
            }
            catch (Exception ex) { Prompt.Error("Could not read that folder: " + ex.Message); }
        }

        private void List_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void List_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            string[] dropped = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (dropped == null) return;
            var expanded = new List<string>();
            foreach (string path in dropped)
            {
                try
                {
                    // Dropped folders are expanded to every file beneath them, as with Add folder.
                    // A failure on one dropped item is reported, and the loop carries on with the
                    // rest.
                    if (System.IO.Directory.Exists(path)) expanded.AddRange(System.IO.Directory.GetFiles(path, "*", System.IO.SearchOption.AllDirectories));
                    else if (System.IO.File.Exists(path)) expanded.Add(path);
                }
                catch (Exception ex) { Prompt.Error("Could not read " + path + ": " + ex.Message); }
            }
            AddPaths(expanded);
        }

        /// <summary>Adds paths to the list, skipping ones already there and ones that do not
        /// exist, and showing the size next to every file so what is about to be destroyed is
        /// visible before it is.</summary>
        private void AddPaths(IEnumerable<string> paths)
        {
            foreach (string path in paths)
            {
                // Matching ignores case, so C:\A.txt and c:\a.txt count as one entry.
                if (_rows.Any(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase))) continue;
                try
                {
                    var info = new System.IO.FileInfo(path);
                    // Folders and vanished paths both report Exists as false here and are skipped.
                    // A path that throws, such as a malformed one, is dropped silently by the
                    // empty catch.
                    if (!info.Exists) continue;
                    // FullName stores the absolute path, and Size is read now so the summary total
                    // needs no further disk access.
                    _rows.Add(new Row { Path = info.FullName, Size = info.Length });
                }
                catch { }
            }
            RefreshList();
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied to a list first, so the removal loop works on a fixed set of
            // rows.
            foreach (Row r in FileList.SelectedItems.Cast<Row>().ToList()) _rows.Remove(r);
            RefreshList();
        }

        private void ClearList_Click(object sender, RoutedEventArgs e) { _rows.Clear(); RefreshList(); }

        private void RefreshList()
        {
            // Setting null first forces the view to re-read _rows; assigning the same List
            // instance again would not show the change.
            FileList.ItemsSource = null;
            FileList.ItemsSource = _rows;
            EmptyHint.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            SummaryText.Text = _rows.Count == 0
                ? ""
                : Format.Count(_rows.Count, "file") + " · " + Format.Bytes(_rows.Sum(r => r.Size));
            ShredButton.IsEnabled = !IsBusy && _rows.Count > 0;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { Log.Warn("Stopping after the current file..."); Cancel(); }

        // ---------------------------------------------------------- shredding

        private async void Shred_Click(object sender, RoutedEventArgs e)
        {
            if (_rows.Count == 0) return;
            var method = MethodBox.SelectedItem as ShredderService.ShredMethod;
            if (method == null) return;

            // The total is computed only for the confirmation text, so the user sees how much data
            // is about to be destroyed.
            long total = _rows.Sum(r => r.Size);
            bool ok = Prompt.ConfirmDestructive(
                "Permanently destroy " + Format.Count(_rows.Count, "file") + " (" + Format.Bytes(total) + ") using " + method.Name + "?\n\nThere is no undo and no Recycle Bin. Files overwritten this way cannot be recovered.",
                "Shred files");
            if (!ok) return;

            Log.WriteHeading("Shredding " + Format.Count(_rows.Count, "file"));
            Log.Muted("Method: " + method.Name + " (" + method.Passes + " pass" + (method.Passes == 1 ? "" : "es") + ")");

            // The loop works on this copy, so _rows can be pruned and re-bound afterward without
            // changing what the delegate iterates.
            var targets = _rows.ToList();
            int done = 0, failed = 0;
            await RunAsync("Shredding files", delegate(System.Threading.CancellationToken token)
            {
                foreach (Row r in targets)
                {
                    // Cancellation is checked before each file, and the token is also passed into
                    // Shred.
                    token.ThrowIfCancellationRequested();
                    // done and failed are written inside the delegate and read only after the
                    // await returns.
                    if (ShredderService.Shred(r.Path, method, Log.Sink, token)) done++; else failed++;
                }
            });

            Log.Write("Shredded " + done + " file(s)" + (failed > 0 ? ", " + failed + " failed" : "") + ".");
            SetStatus("Shredded " + done + " file(s)");

            // Rows whose file is gone are removed, while failed files and files skipped by a
            // cancel stay listed for a retry.
            _rows.RemoveAll(r => !System.IO.File.Exists(r.Path));
            RefreshList();
        }

        private async void Wipe_Click(object sender, RoutedEventArgs e)
        {
            // Convert.ToString turns a missing selection into an empty string, which the next
            // check rejects.
            string drive = Convert.ToString(WipeDriveBox.SelectedItem);
            if (string.IsNullOrEmpty(drive)) return;
            bool ok = Prompt.ConfirmDestructive(
                "Overwrite the free space on " + drive + "?\n\nYour files are not touched, but this writes across the whole unused area of the drive and can take hours.",
                "Wipe free space");
            if (!ok) return;

            Log.WriteHeading("Wiping free space on " + drive);
            // Wiping does not depend on the file list, which is why OnBusyChanged enables it
            // whenever the view is idle.
            await RunAsync("Wiping free space", delegate(System.Threading.CancellationToken token) { ShredderService.WipeFreeSpace(drive, Log.Sink, token); });
        }

        /// <summary>The displayed row — path plus size, formatted. Bound directly.</summary>
        private sealed class Row
        {
            /// <summary>
            /// Bound directly; SizeText below is derived from Size each time it is read.
            /// </summary>
            public string Path { get; set; }
            public long Size { get; set; }
            public string SizeText { get { return Format.Bytes(Size); } }
        }
    }
}
