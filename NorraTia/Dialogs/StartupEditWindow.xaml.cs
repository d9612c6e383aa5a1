/*
 * A modal editor for a startup entry's name and command: the caller seeds both fields, shows it
 * with ShowDialog and reads EntryName and EntryCommand only after a true result.
 */
using System.Windows;
using NorraTia.App.Infrastructure;

namespace NorraTia.App.Dialogs;

public partial class StartupEditWindow : Window
{
    public StartupEditWindow(string name, string command)
    {
        InitializeComponent();
        SourceInitialized += (s, e) => WindowBackdrop.UpdateFrameTheme(this, ThemeManager.IsDark);
        NameBox.Text = name ?? "";
        CommandBox.Text = command ?? "";
        Loaded += (s, e) => NameBox.Focus();
    }

    public string EntryName => NameBox.Text;
    public string EntryCommand => CommandBox.Text;

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var picked = Prompt.PickFile("Choose a program",
            "Programs (*.exe;*.bat;*.cmd)|*.exe;*.bat;*.cmd|All files (*.*)|*.*");
        if (picked == null) return;
        // A path with spaces is wrapped in quotes so the command line treats it as one program
        // path, for example C:\Program Files\x.exe becomes "C:\Program Files\x.exe".
        CommandBox.Text = picked.Contains(' ') ? $"\"{picked}\"" : picked;
    }

    private void Save_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
