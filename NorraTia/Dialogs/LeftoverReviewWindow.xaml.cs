/*
 * Lets the user tick which of a program's leftover items to remove and hands the ticked set back
 * to the caller. Each item is wrapped in a Row whose IsChecked raises PropertyChanged, and the
 * window listens to every row so the summary line recounts items and size on each tick. Delete
 * closes the window with DialogResult true only after a destructive confirmation. This window
 * deletes nothing itself: the caller reads SelectedItems afterwards.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using NorraTia.App.Infrastructure;

namespace NorraTia.App.Dialogs;

public partial class LeftoverReviewWindow : Window
{
    private readonly List<Row> _rows;

    public LeftoverReviewWindow(string programName, List<LeftoverItem> items)
    {
        InitializeComponent();
        SourceInitialized += (s, e) => WindowBackdrop.UpdateFrameTheme(this, ThemeManager.IsDark);

        HeadingText.Text = $"{Format.Count(items.Count, "item")} left behind by {programName}";

        // Rows start unticked, so nothing is selected until the user opts in, and the handlers are
        // attached before binding so every tick updates the summary.
        _rows = items.Select(i => new Row { Item = i, IsChecked = false }).ToList();
        foreach (var r in _rows) r.PropertyChanged += (s, e) => UpdateSummary();
        ItemList.ItemsSource = _rows;
        UpdateSummary();
    }

    /// <summary>
    /// Rebuilt from the current ticks on each read, in the order the items were passed in.
    /// </summary>
    public List<LeftoverItem> SelectedItems =>
        _rows.Where(r => r.IsChecked).Select(r => r.Item).ToList();

    private void UpdateSummary()
    {
        var selected = _rows.Where(r => r.IsChecked).ToList();
        // Example: ticked items of 1024 and 0 bytes give "2 selected · " plus Format.Bytes(1024),
        // and when every ticked size is 0 the size part is dropped.
        long bytes = selected.Sum(r => r.Item.SizeBytes);
        SummaryText.Text = selected.Count == 0
            ? "Nothing selected"
            : $"{selected.Count} selected" + (bytes > 0 ? $" · {Format.Bytes(bytes)}" : "");
    }

    /// <summary>
    /// A row raises PropertyChanged only when its state actually changes, so UpdateSummary runs
    /// once for each row that flips.
    /// </summary>
    private void All_Click(object sender, RoutedEventArgs e) { foreach (var r in _rows) r.IsChecked = true; }
    private void None_Click(object sender, RoutedEventArgs e) { foreach (var r in _rows) r.IsChecked = false; }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedItems.Count == 0)
        {
            Prompt.Info("Tick the items you want to delete first.");
            return;
        }
        if (!Prompt.ConfirmDestructive(
            $"Permanently delete {Format.Count(SelectedItems.Count, "item")}?\n\nFiles are not sent to the Recycle Bin. Registry keys are exported first.",
            "Delete leftovers")) return;
        // Setting DialogResult closes the modal window, and the deletion is left to whoever opened
        // it.
        DialogResult = true;
    }

    private sealed class Row : INotifyPropertyChanged
    {
        public LeftoverItem Item = null!;
        private bool _isChecked;

        public bool IsChecked
        {
            get => _isChecked;
            // The equality check suppresses notifications when the same value is set again, so the
            // summary is not recomputed needlessly.
            set { if (_isChecked == value) return; _isChecked = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked))); }
        }

        /// <summary>
        /// Enum values not listed here fall back to the enum name.
        /// </summary>
        public string Kind => Item.Type switch
        {
            LeftoverType.File => "File",
            LeftoverType.Folder => "Folder",
            LeftoverType.RegistryKey => "Registry key",
            LeftoverType.RegistryValue => "Registry value",
            LeftoverType.Shortcut => "Shortcut",
            _ => Item.Type.ToString()
        };

        public string Path => Item.Path;
        public string Description => Item.Description;
        /// <summary>
        /// Sizes of zero or below show as blank rather than as a formatted size.
        /// </summary>
        public string SizeText => Item.SizeBytes > 0 ? Format.Bytes(Item.SizeBytes) : "";
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
