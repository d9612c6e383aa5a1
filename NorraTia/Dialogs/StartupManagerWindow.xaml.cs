/*
 * Lists startup entries from StartupService and lets the user enable, disable, edit, delete or add
 * them. Every successful change calls Load, which re-reads all entries and rebinds fresh Row
 * objects, so the list and the count reflect the service rather than local edits. Row wraps a
 * StartupEntry for binding, and SelectedEntry maps the list's selection back to that entry. Each
 * service call is wrapped so that a failure is shown in a message box and the window stays open.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorraTia.App.Infrastructure;
using NorraTia.Services;

namespace NorraTia.App.Dialogs;

public partial class StartupManagerWindow : Window
{
    private sealed class Row
    {
        public StartupEntry Entry = null!;
        public string Name => Entry.Name;
        public string Command => Entry.Command;
        public string Hive => Entry.Hive;
        public string StateText => Entry.Enabled ? "Enabled" : "Disabled";
        /// <summary>
        /// The brush is looked up in application resources so it follows the theme, and it falls
        /// back to gray when there is no application or the resource is missing or not a Brush.
        /// </summary>
        public Brush StateBrush => Application.Current?.TryFindResource(
            Entry.Enabled ? "SuccessBrush" : "TextTertiaryBrush") as Brush ?? Brushes.Gray;
    }

    public StartupManagerWindow()
    {
        InitializeComponent();
        SourceInitialized += (s, e) => WindowBackdrop.UpdateFrameTheme(this, ThemeManager.IsDark);
        Load();
    }

    private void Load()
    {
        try
        {
            var rows = StartupService.GetAll().Select(e => new Row { Entry = e }).ToList();
            EntryList.ItemsSource = rows;
            // Example: three entries with two of them enabled read "2 enabled of 3".
            CountText.Text = $"{rows.Count(r => r.Entry.Enabled)} enabled of {rows.Count}";
        }
        catch (Exception ex)
        {
            // On failure the list keeps whatever it showed before.
            Prompt.Error("Could not read the startup entries:\n\n" + ex.Message);
        }
    }

    private StartupEntry? SelectedEntry => (EntryList.SelectedItem as Row)?.Entry;

    private void EntryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The buttons that act on a single entry are enabled only while a row is selected.
        bool on = SelectedEntry != null;
        ToggleButton.IsEnabled = on;
        EditButton.IsEnabled = on;
        DeleteButton.IsEnabled = on;
    }

    private void Toggle_Click(object sender, RoutedEventArgs e)
    {
        var entry = SelectedEntry;
        if (entry == null) return;
        try
        {
            // Flips the entry's current state, and the reload then shows the new state.
            StartupService.SetEnabled(entry, !entry.Enabled);
            Load();
        }
        catch (Exception ex)
        {
            // The administrator hint is appended to every failure here, not only to those for HKLM
            // entries.
            Prompt.Error("Could not change that entry:\n\n" + ex.Message +
                         "\n\nHKLM entries need NorraTia to be running as Administrator.");
        }
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        var entry = SelectedEntry;
        if (entry == null) return;
        var dlg = new StartupEditWindow(entry.Name, entry.Command) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // The original entry is passed together with the edited name and command.
            StartupService.Save(entry, dlg.EntryName, dlg.EntryCommand);
            Load();
        }
        catch (Exception ex)
        {
            Prompt.Error("Could not save that entry:\n\n" + ex.Message);
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        var entry = SelectedEntry;
        if (entry == null) return;
        if (!Prompt.ConfirmDestructive(
            $"Delete the startup entry \"{entry.Name}\"?\n\nThe program itself stays installed; only the entry that launches it is removed.",
            "Delete startup entry")) return;
        try
        {
            StartupService.Delete(entry);
            Load();
        }
        catch (Exception ex)
        {
            Prompt.Error("Could not delete that entry:\n\n" + ex.Message);
        }
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new StartupEditWindow("", "") { Owner = this, Title = "Add startup entry" };
        if (dlg.ShowDialog() != true) return;
        // The name is checked only after the dialog has closed, so an empty name also discards the
        // command that was typed.
        if (string.IsNullOrWhiteSpace(dlg.EntryName))
        {
            Prompt.Info("A startup entry needs a name.");
            return;
        }
        try
        {
            // New entries always go under HKCU, with the name trimmed and the command stored
            // exactly as typed.
            StartupService.Add("HKCU", dlg.EntryName.Trim(), dlg.EntryCommand);
            Load();
        }
        catch (Exception ex)
        {
            Prompt.Error("Could not add that entry:\n\n" + ex.Message);
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Load();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
