/*
 * Computes chosen checksums for one or more files and checks a pasted value against them. Files
 * come from the picker, drag and drop or typing, all as semicolon-separated text that ChosenFiles
 * splits. Compute_Click validates the input, hashes each file with FileHashService inside
 * RunAsync, and fills _rows with one entry per file and algorithm. Compare runs whenever the
 * pasted value changes and after each compute, matching against every row. Report turns _rows into
 * the text used by Copy All and Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using NorraTia.App.Infrastructure;
using NorraTia.Services;

namespace NorraTia.App.Views
{
    /// <summary>
    /// Works out CRC32, MD5, SHA-1, SHA-256 and SHA-512 checksums of files and
    /// compares them with a checksum pasted from elsewhere.
    /// </summary>
    public partial class ChecksumView : SectionView
    {
        // One row per (file, algorithm) pair, for the results grid.
        private sealed class Row
        {
            public string FileName { get; set; }
            public string Path { get; set; }
            public string Algorithm { get; set; }
            public string Hex { get; set; }
        }

        /// <summary>
        /// _rows is shared by Compare, Report and the copy and save handlers. It is cleared at the
        /// start of each compute and rebound to the grid once hashing ends.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();

        public ChecksumView()
        {
            InitializeComponent();
            // The log starts with a hint, and Compute_Click clears it before its first heading.
            Log.Muted("Pick one or more files and choose Compute. Nothing is sent anywhere — checksums are worked out on this PC.");
        }

        protected override void OnBusyChanged(bool busy)
        {
            ComputeButton.IsEnabled = !busy;
            // Cancel is only useful during a run, so it is the inverse of Compute.
            CancelButton.IsEnabled = busy;
            Progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Pick_Click(object sender, RoutedEventArgs e)
        {
            var files = Prompt.PickFiles("Choose files to checksum", "All files (*.*)|*.*", true);
            if (files == null || files.Length == 0) return;
            PathBox.Text = string.Join("; ", files);
        }

        private void Path_DragOver(object sender, DragEventArgs e)
        {
            // Only file drops show the copy cursor, and marking the event handled stops it
            // travelling further.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void Path_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var dropped = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (dropped == null || dropped.Length == 0) return;
            // Dropped paths use the same "; " separator that ChosenFiles splits on.
            PathBox.Text = string.Join("; ", dropped);
        }

        // The path box accepts several files separated by semicolons — both an entry
        // typed by hand and the result of multi-select in the open dialog.
        private List<string> ChosenFiles()
        {
            // For example, typing "C:\a.txt"; C:\b.bin; gives C:\a.txt and C:\b.bin. Whitespace is
            // trimmed before quotes so quoted entries with surrounding spaces still lose their
            // quotes, and the trailing empty entry is dropped.
            return PathBox.Text
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim().Trim('"'))
                .Where(p => p.Length > 0)
                .ToList();
        }

        private List<HashKind> ChosenKinds()
        {
            // The list follows this fixed order, not the order the boxes were ticked.
            var list = new List<HashKind>();
            if (Crc32Box.IsChecked == true) list.Add(HashKind.Crc32);
            if (Md5Box.IsChecked == true) list.Add(HashKind.Md5);
            if (Sha1Box.IsChecked == true) list.Add(HashKind.Sha1);
            if (Sha256Box.IsChecked == true) list.Add(HashKind.Sha256);
            if (Sha512Box.IsChecked == true) list.Add(HashKind.Sha512);
            return list;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Log.Warn("Canceling...");
            // Cancel signals the token that the compute loop checks.
            Cancel();
        }

        private async void Compute_Click(object sender, RoutedEventArgs e)
        {
            var files = ChosenFiles();
            // Each of these checks returns early, before the log, rows or progress are touched, so
            // earlier results stay visible.
            if (files.Count == 0)
            {
                Prompt.Error("Choose at least one file first.");
                return;
            }

            var missing = files.Where(f => !File.Exists(f)).ToList();
            if (missing.Count > 0)
            {
                Prompt.Error("These files do not exist:\n\n" + string.Join("\n", missing));
                return;
            }

            var kinds = ChosenKinds();
            if (kinds.Count == 0)
            {
                Prompt.Error("Tick at least one algorithm.");
                return;
            }

            Log.Clear();
            Log.WriteHeading("Checksumming " + Format.Count(files.Count, "file"));
            // The old rows and grid binding are cleared before hashing, so a failed or cancelled
            // run does not mix old and new results.
            _rows.Clear();
            ResultList.ItemsSource = null;
            Progress.Value = 0;

            // The work fills this list and the UI thread reads it after the await.
            var results = new List<HashResult>();

            await RunAsync("Computing checksums", token =>
            {
                for (var i = 0; i < files.Count; i++)
                {
                    // Cancellation is checked between files, and the token is also handed to
                    // Compute for checks within a file.
                    token.ThrowIfCancellationRequested();
                    var file = files[i];
                    // A for loop has one i shared by every iteration, so a copy is taken for the
                    // progress callback to capture.
                    var index = i;

                    // Log and progress updates go through OnUi because they come from inside the
                    // work passed to RunAsync.
                    OnUi(() => Log.Write(Path.GetFileName(file)));

                    var result = FileHashService.Compute(file, kinds, token, fraction =>
                    {
                        // Overall progress adds finished files to the current file's fraction. For
                        // example, with 4 files and the third (index 2) half done, (2 + 0.5) / 4 =
                        // 0.625.
                        var overall = (index + fraction) / files.Count;
                        OnUi(() => Progress.Value = overall);
                    });

                    results.Add(result);
                }
            });

            foreach (var result in results)
            {
                // A file that failed is logged as an error and adds no rows, but the remaining
                // files still appear.
                if (result.Error != null)
                {
                    Log.Error("  " + result.Name + ": " + result.Error);
                    continue;
                }

                foreach (var digest in result.Digests)
                {
                    _rows.Add(new Row
                    {
                        FileName = result.Name,
                        Path = result.Path,
                        Algorithm = digest.Name,
                        Hex = digest.Hex
                    });
                }

                Log.Success("  " + result.Name + " · " + Format.Bytes(result.Size) + " · " + Format.Duration(result.Elapsed));
            }

            ResultList.ItemsSource = _rows;
            // The bar is set to full here regardless of the last reported fraction.
            Progress.Value = 1;

            if (_rows.Count > 0)
                Compare();
        }

        private void Paste_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Clipboard.ContainsText())
                    ExpectedBox.Text = Clipboard.GetText();
            }
            catch (Exception ex)
            {
                Prompt.Error("Could not read the clipboard.\n\n" + ex.Message);
            }
        }

        private void Expected_TextChanged(object sender, TextChangedEventArgs e)
        {
            Compare();
        }

        /// <summary>
        /// The point of the tool. Paste the checksum off the site, and this says plainly
        /// whether the file on disk matches it or not.
        /// </summary>
        private void Compare()
        {
            // TextChanged can fire before these named elements exist, for example while the XAML
            // is still loading.
            if (VerdictBox == null || VerdictText == null) return;

            var expected = FileHashService.NormalizeExpected(ExpectedBox.Text);
            // An empty normalized value hides the verdict instead of reporting a mismatch.
            if (expected.Length == 0)
            {
                VerdictBox.Visibility = Visibility.Collapsed;
                return;
            }

            VerdictBox.Visibility = Visibility.Visible;

            if (_rows.Count == 0)
            {
                Verdict("Info", "Nothing to compare against yet — compute a checksum first.");
                return;
            }

            // The pasted value may be of any kind, so it is compared with every computed checksum.
            var match = _rows.FirstOrDefault(r => string.Equals(r.Hex, expected, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                Verdict("Success", "Match — " + match.FileName + " has this " + match.Algorithm + ".");
                return;
            }

            // Nothing matched. Say which algorithm the pasted value looks like and
            // whether that one was even computed, so the user is not left guessing.
            var expectedKind = FileHashService.KindForLength(expected);
            if (expectedKind == null)
            {
                Verdict("Warning", "That is " + expected.Length + " characters, which is not the length of any checksum NorraTia knows. Check it was pasted in full.");
                return;
            }

            var algorithm = FileHashService.DisplayName(expectedKind.Value);
            // Rows store digest names, so this finds the algorithm only when DisplayName yields
            // the same text.
            var computed = _rows.Any(r => r.Algorithm == algorithm);
            if (!computed)
            {
                Verdict("Info", "That looks like " + algorithm + ", which has not been computed yet. Tick " + algorithm + " above and choose Compute.");
                return;
            }

            // This is reached only when the length maps to an algorithm that was computed but no
            // row of it matched.
            Verdict("Danger", "No match. None of the " + algorithm + " checksums computed here equal the value you pasted — the file is not the one that checksum came from.");
        }

        private void Verdict(string tone, string message)
        {
            VerdictText.Text = message;
            // The tone builds two resource keys. For example, "Danger" uses DangerBrush for the
            // text and DangerSubtleBrush for the box.
            VerdictText.SetResourceReference(TextBlock.ForegroundProperty, tone + "Brush");
            VerdictBox.SetResourceReference(Border.BackgroundProperty, tone + "SubtleBrush");
        }

        private void CopyOne_Click(object sender, RoutedEventArgs e)
        {
            var row = ResultList.SelectedItem as Row;
            if (row == null)
            {
                Prompt.Info("Select a row first.");
                return;
            }
            CopyText(row.Hex);
        }

        private void CopyAll_Click(object sender, RoutedEventArgs e)
        {
            // An empty grid produces no copy and no message here, unlike Save.
            if (_rows.Count == 0) return;
            CopyText(Report());
        }

        private void CopyText(string text)
        {
            try
            {
                Clipboard.SetText(text);
                SetStatus("Copied to the clipboard");
            }
            catch (Exception ex)
            {
                Prompt.Error("Could not write to the clipboard.\n\n" + ex.Message);
            }
        }

        private string Report()
        {
            var sb = new StringBuilder();
            // Rows are grouped by full path, so two files with the same name in different folders
            // stay separate.
            foreach (var group in _rows.GroupBy(r => r.Path))
            {
                sb.AppendLine(group.Key);
                foreach (var row in group)
                    sb.AppendLine("  " + row.Algorithm.PadRight(9) + " " + row.Hex);
                sb.AppendLine();
            }
            return sb.ToString();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_rows.Count == 0)
            {
                Prompt.Info("There is nothing to save yet.");
                return;
            }

            var path = Prompt.SaveFile("Save checksums", "Text file (*.txt)|*.txt|All files (*.*)|*.*", "checksums.txt");
            // No path coming back from the dialog means nothing is written and no status changes.
            if (path == null) return;

            try
            {
                File.WriteAllText(path, Report());
                SetStatus("Saved " + Path.GetFileName(path));
                Log.Success("Saved to " + path);
            }
            catch (Exception ex)
            {
                Prompt.Error("Could not save that file.\n\n" + ex.Message);
            }
        }
    }
}
