using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace NorraTia.App.Infrastructure;

/// <summary>Message boxes and file pickers, owned by the active window (or the main window).</summary>
public static class Prompt
{
    /// <summary>
    /// The active window comes first, so a box raised from a dialog sits over that dialog.
    /// MainWindow.Instance is used when no window is active or there is no Application.
    /// </summary>
    private static Window? Owner =>
        Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? MainWindow.Instance;

    private static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage image,
                                         MessageBoxResult preset = MessageBoxResult.None)
    {
        var owner = Owner;
        // Without an owner the message box is shown unowned.
        return owner != null
            ? MessageBox.Show(owner, message, title, buttons, image, preset)
            : MessageBox.Show(message, title, buttons, image, preset);
    }

    /// <summary>
    /// No preset is passed, so MessageBox picks its own default button.
    /// </summary>
    public static bool Confirm(string message, string title) =>
        Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>Yes/No with a warning icon; No is the default.</summary>
    public static bool ConfirmDestructive(string message, string title) =>
        Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;

    public static void Info(string message, string title = "NorraTia") =>
        Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    public static void Error(string message, string title = "NorraTia") =>
        Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);

    /// <summary>Null when cancelled.</summary>
    public static string? PickFile(string title, string filter = "All files (*.*)|*.*")
    {
        var dlg = new OpenFileDialog { Title = title, Filter = filter };
        // ShowDialog returns bool?. Only true counts, so cancelling and closing both give null.
        return dlg.ShowDialog(Owner) == true ? dlg.FileName : null;
    }

    public static string[]? PickFiles(string title, string filter, bool multiselect)
    {
        var dlg = new OpenFileDialog { Title = title, Filter = filter, Multiselect = multiselect };
        // When multiselect is false the array holds one path.
        return dlg.ShowDialog(Owner) == true ? dlg.FileNames : null;
    }

    public static string? PickFolder(string title)
    {
        var dlg = new OpenFolderDialog { Title = title };
        return dlg.ShowDialog(Owner) == true ? dlg.FolderName : null;
    }

    public static string? SaveFile(string title, string filter, string fileName)
    {
        var dlg = new SaveFileDialog { Title = title, Filter = filter, FileName = fileName };
        return dlg.ShowDialog(Owner) == true ? dlg.FileName : null;
    }

    public static string? SaveHtmlReport(string fileName) =>
        SaveFile("Save report", "HTML report (*.html)|*.html|All files (*.*)|*.*", fileName);
}
