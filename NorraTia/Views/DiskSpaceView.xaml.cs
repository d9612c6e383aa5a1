/*
 * Shows the fixed drives and their usage, and scans the selected drive for folder sizes and large
 * files. The drive list drives a usage bar and summary text. A scan fills a folder tree, a top-ten
 * list and a large-file list from background work. Deeper tree levels are fetched only when a node
 * is expanded, using a placeholder child so the expander appears. During a scan, the busy state
 * locks the drive picker and the scan button.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using NorraTia.App.Infrastructure;
using NorraTia.Services;

namespace NorraTia.App.Views;

public partial class DiskSpaceView : SectionView
{
    /// <summary>
    /// 500 × 1024 × 1024 = 524,288,000 bytes, computed in long arithmetic; this is passed as the
    /// size threshold to the large-file search.
    /// </summary>
    private const long LargeFileThreshold = 500L * 1024 * 1024; // 500 MB

    public DiskSpaceView()
    {
        InitializeComponent();
        LoadDrives();
    }

    protected override void OnBusyChanged(bool busy)
    {
        ScanButton.IsEnabled = !busy;
        CancelButton.IsEnabled = busy;
        DriveBox.IsEnabled = !busy;
    }

    private void LoadDrives()
    {
        var drives = DiskService.GetFixedDrives();
        DriveBox.ItemsSource = drives;
        if (drives.Count > 0) DriveBox.SelectedIndex = 0;
    }

    private DriveEntry? SelectedDrive => DriveBox.SelectedItem as DriveEntry;

    private void Drive_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var drive = SelectedDrive;
        if (drive is null) return;
        UsageText.Text = $"{Format.Bytes(drive.UsedBytes)} used of {Format.Bytes(drive.TotalBytes)}  ·  {Format.Bytes(drive.FreeBytes)} free";
        UpdateUsageBar(drive);
    }

    private void UpdateUsageBar(DriveEntry drive)
    {
        // Falls back to the view width minus 60 when the parent has not been laid out yet;
        // Math.Max keeps the width at zero if that is negative, e.g. ActualWidth 0 gives -60,
        // which becomes 0. With a 400-wide parent and 62.5% used, the bar is 250 wide.
        var parentWidth = UsageBar.Parent is FrameworkElement fe && fe.ActualWidth > 0 ? fe.ActualWidth : ActualWidth - 60;
        UsageBar.Width = Math.Max(0, parentWidth * drive.UsedPercent / 100.0);
        // Under 70% uses SuccessBrush, 70 up to under 85 uses WarningBrush, and 85 or more uses
        // DangerBrush; for example, 72% gives WarningBrush.
        var key = drive.UsedPercent < 70 ? "SuccessBrush" : drive.UsedPercent < 85 ? "WarningBrush" : "DangerBrush";
        // A resource reference rather than a fixed brush, so the bar follows later changes to the
        // named resource.
        UsageBar.SetResourceReference(Border.BackgroundProperty, key);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Cancel();

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        var drive = SelectedDrive;
        if (drive is null) return;
        var root = drive.Letter + "\\";

        // Clears earlier results first, so a cancelled or failed scan leaves empty lists rather
        // than another drive's data.
        FolderTree.ItemsSource = null;
        TopFolders.ItemsSource = null;
        LargeFiles.ItemsSource = null;

        List<FolderUsage>? folders = null;
        List<LargeFile>? files = null;
        // Both lists are assigned inside the background delegate through the closure and read only
        // after the await.
        await RunAsync("Scanning " + drive.Letter, token =>
        {
            // Top-level folder sizes: one level deep, deeper levels load on expand.
            folders = FileScanService.GetChildFolders(root, token);
            // Asks for at most 50 files, using the 500 MB threshold.
            files = FileScanService.FindLargeFiles(root, LargeFileThreshold, 50, token);
        });

        if (folders is null) return; // cancelled or failed

        // Folders with children get a single "Loading…" placeholder with no Path; expanding the
        // node replaces it, and expanding the placeholder itself is ignored because its Path is
        // null.
        var top = folders.Select(f => new FolderNode
        {
            Path = f.Path,
            Name = f.Name,
            Size = f.Size,
            Children = f.HasChildren ? new ObservableCollection<FolderNode> { new FolderNode { Name = "Loading…" } } : new()
        }).ToList();
        FolderTree.ItemsSource = top;

        // Takes the first ten in the order the service returned them.
        TopFolders.ItemsSource = folders.Take(10).Select(f => new { f.Name, Size = Format.Bytes(f.Size) }).ToList();
        // A null file list, for example when the folder step finished but the file step did not,
        // shows as an empty list.
        LargeFiles.ItemsSource = (files ?? new List<LargeFile>()).Select(f => new FileRow { File = f }).ToList();

        UpdateUsageBar(drive);
        SetStatus($"{Format.Count(folders.Count, "top-level folder")} measured on {drive.Letter}");
    }

    // Lazy-load one level when the user expands a folder node.
    private async void Folder_Expanded(object sender, RoutedEventArgs e)
    {
        // Expanded bubbles up from nested items, so OriginalSource identifies the item that was
        // actually expanded.
        if (e.OriginalSource is not TreeViewItem item) return;
        if (item.DataContext is not FolderNode node || node.Loaded || node.Path is null) return;
        // Marked before the await so a repeat expand cannot start a second load; a failed load is
        // not retried.
        node.Loaded = true;

        List<FolderUsage>? children = null;
        // Passes no cancellation token and does not go through RunAsync, so the Cancel button
        // cannot stop it.
        await RunInBackground(() => children = FileScanService.GetChildFolders(node.Path, default));
        // Runs on the UI thread after the await and always removes the placeholder; if the load
        // failed, the node is left with no children.
        node.Children.Clear();
        if (children is null) return;
        foreach (var c in children)
        {
            node.Children.Add(new FolderNode
            {
                Path = c.Path,
                Name = c.Name,
                Size = c.Size,
                Children = c.HasChildren ? new ObservableCollection<FolderNode> { new FolderNode { Name = "Loading…" } } : new()
            });
        }
    }

    private static async Task RunInBackground(Action action)
    {
        using var busy = BusyCursor.Show();
        // Swallows every exception, which leaves the caller's result variable null; the busy
        // cursor is disposed once the task ends.
        await Task.Run(() => { try { action(); } catch { } });
    }

    private void Reveal_Click(object sender, RoutedEventArgs e)
    {
        if (LargeFiles.SelectedItem is not FileRow row)
        {
            Prompt.Info("Select a file first.");
            return;
        }
        try
        {
            // The /select switch opens the containing folder with the file highlighted; quoting
            // keeps paths with spaces intact.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{row.File.Path}\"") { UseShellExecute = true });
        }
        catch (Exception ex) { Prompt.Error("Could not open that location: " + ex.Message); }
    }

    private sealed class FolderNode
    {
        public string? Path { get; set; }
        public string? Name { get; set; }
        public long Size { get; set; }
        public string SizeText => Format.Bytes(Size);
        /// <summary>
        /// Set once a child load has started for this node.
        /// </summary>
        public bool Loaded { get; set; }
        public ObservableCollection<FolderNode> Children { get; set; } = new();
    }

    private sealed class FileRow
    {
        /// <summary>
        /// Assigned by the object initializer when the row is built; Path and SizeText read through
        /// it for binding.
        /// </summary>
        public LargeFile File = null!;
        public string Path => File.Path;
        public string SizeText => Format.Bytes(File.Size);
    }
}
