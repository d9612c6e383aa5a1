/*
 * Lists running processes and lets the user tick logical cores and pick a priority class, then
 * either apply them straight away to the selected process or store them as a rule keyed by process
 * name. The core checkboxes are the single source of the affinity bitmask. Selecting a process
 * loads its current mask and priority into them, and both buttons read them back. Reload gathers a
 * snapshot of processes inside RunAsync, and ApplyFilter narrows that snapshot by the search text.
 * Rule edits load the full profile list through CpuAffinityWatcher, drop any entry with the same
 * name, save, and redisplay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using NorraTia.App.Infrastructure;

namespace NorraTia.App.Views
{
    public partial class CpuAffinityView
    {
        /// <summary>
        /// Fixed when the view is built; it sets both the number of checkboxes and the width of
        /// every mask read from them.
        /// </summary>
        private readonly int _coreCount = Environment.ProcessorCount;
        /// <summary>
        /// Position in this list is the core number, so box i maps to bit i of SelectedMask.
        /// </summary>
        private readonly List<CheckBox> _coreBoxes = new List<CheckBox>();
        /// <summary>
        /// Unfiltered snapshot from the last completed Reload; filtering only re-slices it and
        /// never re-reads processes.
        /// </summary>
        private List<ProcessRow> _all = new List<ProcessRow>();

        public CpuAffinityView()
        {
            InitializeComponent();
            CoreText.Text = _coreCount + " logical processors";
            BuildCoreBoxes();
        }

        protected override void OnFirstShown() { Reload(); LoadRules(); }
        protected override void OnBusyChanged(bool busy) { RefreshButton.IsEnabled = !busy; }

        // ===== cores ===========================================================
        private void BuildCoreBoxes()
        {
            for (int i = 0; i < _coreCount; i++)
            {
                // Every box starts ticked, so SelectedMask covers all cores until a process is
                // selected.
                var box = new CheckBox { Content = i.ToString(), IsChecked = true, MinWidth = 52, Margin = new System.Windows.Thickness(0, 0, 6, 6) };
                _coreBoxes.Add(box);
                CoreHost.Children.Add(box);
            }
        }

        // Bitmask over the whole machine, bit n = core n.
        private long SelectedMask
        {
            get
            {
                // Ticking cores 0 and 2 gives 1 | 4 = 5, and ticking nothing gives 0, which both
                // buttons reject.
                long mask = 0;
                for (int i = 0; i < _coreBoxes.Count; i++)
                    if (_coreBoxes[i].IsChecked == true) mask |= (1L << i);
                return mask;
            }
        }

        private void SetMask(long mask)
        {
            // A mask of 0 ticks every box. Otherwise each box follows its own bit, so mask 6
            // (binary 110) ticks cores 1 and 2 only.
            for (int i = 0; i < _coreBoxes.Count; i++)
                _coreBoxes[i].IsChecked = (mask == 0 || (mask & (1L << i)) != 0);
        }

        // ===== process list =====================================================
        private void Refresh_Click(object sender, System.Windows.RoutedEventArgs e) { Reload(); }

        private async void Reload()
        {
            // Declared outside the lambda so its result survives the await; if the lambda never
            // assigns it, the null check below keeps the previous list.
            List<ProcessRow> rows = null;
            await RunAsync("Reading running processes", token =>
            {
                rows = new List<ProcessRow>();
                foreach (var p in System.Diagnostics.Process.GetProcesses())
                {
                    // Disposes each Process handle once its values are copied into the row.
                    using (p)
                    {
                        // Reading affinity or priority throws for processes that cannot be opened;
                        // the empty catch leaves those processes out of the list instead of
                        // failing the whole read.
                        try
                        {
                            rows.Add(new ProcessRow
                            {
                                Pid = p.Id,
                                Name = p.ProcessName,
                                Memory = p.WorkingSet64,
                                AffinityMask = p.ProcessorAffinity,
                                PriorityText = CpuAffinityWatcher.PriorityToString(p.PriorityClass)
                            });
                        }
                        catch { }
                    }
                }

                // Orders by working set, largest first.
                rows.Sort((a, b) => b.Memory.CompareTo(a.Memory));
            });
            if (rows == null) return;

            _all = rows;
            ApplyFilter();
        }

        private void Search_TextChanged(object sender, TextChangedEventArgs e) { ApplyFilter(); }

        private void ApplyFilter()
        {
            string q = SearchBox.Text;
            // A blank search shows _all itself; otherwise it does a case-insensitive substring
            // match, treating a null name as empty.
            ProcessList.ItemsSource = string.IsNullOrWhiteSpace(q)
                ? _all
                : _all.Where(r => (r.Name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        private ProcessRow SelectedProcess { get { return ProcessList.SelectedItem as ProcessRow; } }

        private void ProcessList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var row = SelectedProcess;
            bool hasRow = row != null;
            ApplyButton.IsEnabled = hasRow;
            SaveRuleButton.IsEnabled = hasRow;

            SelectedText.Text = hasRow ? row.Name + "  (PID " + row.Pid + ")" : "No process selected";
            if (!hasRow) return;

            // Loads the process's current settings into the editors, so Apply starts from what is
            // already in effect.
            SetMask(row.AffinityMask);
            SelectPriority(row.PriorityText);
        }

        private void SelectPriority(string priority)
        {
            foreach (ComboBoxItem item in PriorityBox.Items)
            {
                if (string.Equals(Convert.ToString(item.Content), priority, StringComparison.OrdinalIgnoreCase)) { PriorityBox.SelectedItem = item; return; }
            }

            // Used when the priority text matches no item. It depends on the combo's item order,
            // with Normal at index 2.
            PriorityBox.SelectedIndex = 2; // Normal
        }

        private string SelectedPriority
        {
            get
            {
                var item = PriorityBox.SelectedItem as ComboBoxItem;
                // With nothing selected, Normal is used.
                return item == null ? "Normal" : Convert.ToString(item.Content);
            }
        }

        private void AllCores_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            foreach (var box in _coreBoxes) box.IsChecked = true;
        }

        private void HalfCores_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // With 8 cores this ticks cores 0–3. With 1 core, Math.Max keeps core 0 ticked, so the
            // mask is never zero.
            int half = Math.Max(1, _coreCount / 2);
            for (int i = 0; i < _coreBoxes.Count; i++) _coreBoxes[i].IsChecked = (i < half);
        }

        // ===== apply / save =====================================================
        private void Apply_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var row = SelectedProcess;
            if (row == null) return;

            long mask = SelectedMask;
            // An empty mask is refused here before any profile is built.
            if (mask == 0) { Prompt.Info("Leave at least one core ticked.", "NorraTia"); return; }

            var profile = new AffinityProfile
            {
                ProcessName = row.Name,
                AffinityMask = mask,
                Priority = SelectedPriority
            };

            try
            {
                // Targets the running PID, not the name. The reload afterwards shows the affinity
                // and priority read back from the process.
                CpuAffinityWatcher.ApplyProfile(row.Pid, profile);
                SetStatus(row.Name + " set to " + CpuAffinityWatcher.FormatAffinityMask(mask, _coreCount) + " at " + SelectedPriority + " priority");
                Reload();
            }
            catch (Exception ex)
            {
                // Any failure from ApplyProfile ends up here, and the list is not reloaded.
                Prompt.Error("Could not change " + row.Name + ":\n\n" + ex.Message + "\n\nSystem and protected processes cannot be adjusted.", "NorraTia");
            }
        }

        private void SaveRule_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var row = SelectedProcess;
            if (row == null) return;

            long mask = SelectedMask;
            if (mask == 0) { Prompt.Info("Leave at least one core ticked.", "NorraTia"); return; }

            try
            {
                // A null result is treated as an empty list, so the first rule can still be saved.
                var profiles = CpuAffinityWatcher.LoadProfiles() ?? new List<AffinityProfile>();
                // One rule per process, so saving again simply replaces it.
                profiles.RemoveAll(p => string.Equals(p.ProcessName, row.Name, StringComparison.OrdinalIgnoreCase));
                profiles.Add(new AffinityProfile { ProcessName = row.Name, AffinityMask = mask, Priority = SelectedPriority });
                CpuAffinityWatcher.SaveProfiles(profiles);
                // Runs after every successful save.
                App.StartAffinityWatcher();

                // Rebuilds the displayed rules from what was just saved.
                LoadRules();
                SetStatus("Rule saved for " + row.Name);
            }
            catch (Exception ex)
            {
                Prompt.Error("Could not save the rule: " + ex.Message, "NorraTia");
            }
        }

        // ===== rules ============================================================
        private void LoadRules()
        {
            // Any failure while loading empties the rule list rather than leaving an older list on
            // screen.
            try
            {
                var profiles = CpuAffinityWatcher.LoadProfiles() ?? new List<AffinityProfile>();
                // Wraps each profile so the list can bind to its name, priority and formatted
                // cores.
                RuleList.ItemsSource = profiles.Select(p => new RuleRow { Profile = p }).ToList();
            }
            catch { RuleList.ItemsSource = null; }
        }

        private void RuleList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Delete is enabled only while a rule is selected.
            DeleteRuleButton.IsEnabled = RuleList.SelectedItem != null;
        }

        private void DeleteRule_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var rule = RuleList.SelectedItem as RuleRow;
            if (rule == null) return;

            try
            {
                var profiles = CpuAffinityWatcher.LoadProfiles() ?? new List<AffinityProfile>();
                // Matches names case-insensitively, the same way saving does, so every entry with
                // that name is removed.
                profiles.RemoveAll(p => string.Equals(p.ProcessName, rule.ProcessName, StringComparison.OrdinalIgnoreCase));
                CpuAffinityWatcher.SaveProfiles(profiles);
                LoadRules();
            }
            catch (Exception ex)
            {
                Prompt.Error("Could not delete the rule: " + ex.Message, "NorraTia");
            }
        }

        // ===== row models =======================================================
        private sealed class ProcessRow
        {
            public int Pid { get; set; }
            public string Name { get; set; }
            public long Memory { get; set; }
            public long AffinityMask { get; set; }
            public string PriorityText { get; set; }

            /// <summary>
            /// Derived for display; it changes only when Memory does.
            /// </summary>
            public string MemoryText { get { return Format.Bytes(Memory); } }
            /// <summary>
            /// Formats against the machine's current processor count, the same width the view uses.
            /// </summary>
            public string AffinityText { get { return CpuAffinityWatcher.FormatAffinityMask(AffinityMask, Environment.ProcessorCount); } }
        }

        private sealed class RuleRow
        {
            /// <summary>
            /// All three getters read through this field, so it must be set before binding, as
            /// LoadRules does.
            /// </summary>
            public AffinityProfile Profile;
            public string ProcessName { get { return Profile.ProcessName; } }
            public string Priority { get { return Profile.Priority; } }
            public string CoreText { get { return CpuAffinityWatcher.FormatAffinityMask(Profile.AffinityMask, Environment.ProcessorCount); } }
        }
    }
}
