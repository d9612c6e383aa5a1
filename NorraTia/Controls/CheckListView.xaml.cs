/*
 * Shows a grouped, filterable list of checkable items and tracks how many are selected. Each
 * CheckItem raises change notifications for its checked, enabled and status values. The view
 * subscribes to every item it holds, and when one is checked or unchecked it refreshes the count
 * text and raises SelectionChanged. SetItems replaces the backing list, moves the subscriptions
 * from the old items to the new ones, and wraps the list in a collection view that is grouped by
 * Group and filtered by the filter box text. The bulk helpers change only enabled items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace NorraTia.App.Controls
{
    /// <summary>
    /// Row model bound by the list; its status colour is derived from StatusState rather than
    /// stored.
    /// </summary>
    public sealed class CheckItem : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isChecked;
        private string _statusText;
        private MetricState _statusState;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public string Group { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public object Tag { get; set; }

        public bool IsChecked
        {
            get { return _isChecked; }
            set { if (_isChecked != value) { _isChecked = value; Raise("IsChecked"); } }
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { if (_isEnabled != value) { _isEnabled = value; Raise("IsEnabled"); } }
        }

        public string StatusText
        {
            get { return _statusText; }
            // HasStatus depends on the text, so its change is announced too, letting bindings hide
            // the status when the text becomes null or empty.
            set { if (_statusText != value) { _statusText = value; Raise("StatusText"); Raise("HasStatus"); } }
        }

        public bool HasStatus
        {
            get { return !string.IsNullOrEmpty(_statusText); }
        }

        public MetricState StatusState
        {
            get { return _statusState; }
            // StatusBrush is computed from the state, so it is announced alongside it.
            set { if (_statusState != value) { _statusState = value; Raise("StatusState"); Raise("StatusBrush"); } }
        }

        public Brush StatusBrush
        {
            get
            {
                // Looks up an application resource brush by state; Neutral and any unlisted value
                // use the tertiary text brush, and with no running Application or a missing key
                // the result is gray.
                string key;
                switch (_statusState)
                {
                    case MetricState.Good: key = "SuccessBrush"; break;
                    case MetricState.Warning: key = "WarningBrush"; break;
                    case MetricState.Bad: key = "DangerBrush"; break;
                    default: key = "TextTertiaryBrush"; break;
                }
                var app = Application.Current;
                return (app != null ? app.TryFindResource(key) as Brush : null) ?? System.Windows.Media.Brushes.Gray;
            }
        }

        public void SetStatus(string text, MetricState state)
        {
            StatusText = text;
            StatusState = state;
        }

        /// <summary>
        /// Returns null when Tag is null or of another type, rather than throwing.
        /// </summary>
        public T TagAs<T>() where T : class { return Tag as T; }

        private void Raise(string name)
        {
            // The handler is copied first so an unsubscribe between the null check and the call
            // cannot leave a null delegate.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Items start enabled unless a caller clears this.
        /// </summary>
        private bool _isEnabled = true;
    }

    public partial class CheckListView
    {
        /// <summary>
        /// Collection view over _source; it stays null until SetItems first runs, which Refresh and
        /// ApplyFilter check for.
        /// </summary>
        private ListCollectionView _view;
        private List<CheckItem> _source = new List<CheckItem>();

        public CheckListView() { InitializeComponent(); }

        public string Header
        {
            get { return HeaderText.Text; }
            set { HeaderText.Text = value; }
        }

        public bool ShowFilter
        {
            get { return FilterHost.Visibility == Visibility.Visible; }
            set { FilterHost.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public IReadOnlyList<CheckItem> AllItems { get { return _source; } }

        public IEnumerable<CheckItem> CheckedItems
        {
            // Disabled items never count as checked even when IsChecked is true, so CheckedItems
            // and CheckedCount ignore them.
            get { return _source.Where(i => i.IsChecked && i.IsEnabled); }
        }

        /// <summary>
        /// Re-enumerates the whole list on each read.
        /// </summary>
        public int CheckedCount { get { return CheckedItems.Count(); } }

        public event EventHandler SelectionChanged;

        public void SetItems(IEnumerable<CheckItem> items)
        {
            // Detaches from the outgoing items so they stop driving this control's count and
            // events.
            foreach (var old in _source) old.PropertyChanged -= OnItemChanged;
            // Null becomes an empty list, and ToList builds a new list, so later changes to the
            // caller's collection are not seen.
            _source = (items ?? Enumerable.Empty<CheckItem>()).ToList();
            foreach (var it in _source) it.PropertyChanged += OnItemChanged;

            // A fresh view is built each time, and the current filter text is reapplied before
            // binding so the new items appear already filtered.
            _view = new ListCollectionView(_source);
            _view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
            ApplyFilter();
            Items.ItemsSource = _view;
            UpdateCount();
        }

        public void Clear() { SetItems(null); }

        /// <summary>
        /// Projects each source element to a CheckItem with the given function and hands the result
        /// to SetItems.
        /// </summary>
        public void SetItems<T>(IEnumerable<T> source, Func<T, CheckItem> project)
        {
            SetItems(source.Select(project));
        }

        public void CheckAll(bool value)
        {
            // Each item whose value actually changes also fires OnItemChanged, which updates the
            // count and raises SelectionChanged once per changed item.
            foreach (var it in _source) if (it.IsEnabled) it.IsChecked = value;
            UpdateCount();
        }

        public void CheckWhere(Func<CheckItem, bool> predicate, bool value = true)
        {
            // The predicate runs only for enabled items, because the && stops at a disabled one.
            foreach (var it in _source) if (it.IsEnabled && predicate(it)) it.IsChecked = value;
            UpdateCount();
        }

        public void Refresh()
        {
            // Reruns filtering and grouping, for instance after an item's Name, Description or
            // Group changes, which items do not announce.
            if (_view != null) _view.Refresh();
            UpdateCount();
        }

        private void OnItemChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Status and enabled changes are ignored; only a checked change moves the count.
            if (e.PropertyName != "IsChecked") return;
            UpdateCount();
            var handler = SelectionChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void UpdateCount()
        {
            // When called off the UI thread, the update is queued to the dispatcher and this call
            // returns at once.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke((Action)UpdateCount); return; }
            var total = _source.Count;
            // Example: 3 checked enabled items out of 10 gives "3 of 10 selected"; the total
            // includes disabled items, and an empty list shows nothing.
            CountText.Text = total == 0 ? "" : CheckedCount + " of " + total + " selected";
        }

        private void ApplyFilter()
        {
            if (_view == null) return;
            // The query is captured once; typing again calls ApplyFilter, which builds a new
            // predicate.
            var q = FilterBox.Text;
            // Blank or whitespace-only text removes the filter entirely.
            if (string.IsNullOrWhiteSpace(q)) { _view.Filter = null; return; }
            _view.Filter = o =>
            {
                var it = o as CheckItem;
                if (it == null) return false;
                var cmp = StringComparison.OrdinalIgnoreCase;
                // Case-insensitive substring match on name, description or group, with null fields
                // treated as empty; for example, the query "net" matches the Name "Network".
                return (it.Name ?? "").IndexOf(q, cmp) >= 0
                    || (it.Description ?? "").IndexOf(q, cmp) >= 0
                    || (it.Group ?? "").IndexOf(q, cmp) >= 0;
            };
        }

        private void FilterBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder shows only while the box is empty.
            FilterPlaceholder.Visibility = string.IsNullOrEmpty(FilterBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;
            ApplyFilter();
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Select all currently visible (filtered) items
            if (_view != null && _view.Filter != null)
            {
                // Only items that pass the current filter are checked; the view's contents are
                // copied to a list before the loop.
                foreach (CheckItem it in _view.Cast<CheckItem>().ToList()) if (it.IsEnabled) it.IsChecked = true;
                UpdateCount();
            }
            else CheckAll(true);
        }

        /// <summary>
        /// Unchecks every enabled item, including ones hidden by the filter.
        /// </summary>
        private void SelectNone_Click(object sender, RoutedEventArgs e) { CheckAll(false); }
    }
}
