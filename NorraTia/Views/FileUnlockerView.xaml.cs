/*
 * Lets the user pick, type or drop a file or folder path, lists the processes holding it open, and
 * closes one or all of them. Every path source funnels into Check, which validates the path, runs
 * the lock lookup through RunAsync and fills ProcessList and ResultText from the result. Kill and
 * Unlock each end by calling Check again, so the list shows what still holds the path. Button
 * enablement is recomputed in OnBusyChanged and whenever the list selection changes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using NorraTia.App.Controls;
using NorraTia.App.Infrastructure;

namespace NorraTia.App.Views;

public partial class FileUnlockerView : SectionView
{
    public FileUnlockerView()
    {
        InitializeComponent();
        Log.Muted("Pick a file or folder Windows says is in use, then choose Check.");
    }

    protected override void OnBusyChanged(bool busy)
    {
        CheckButton.IsEnabled = !busy;
        // Unlock needs a non-blank path, and Kill needs a selected process row, on top of not
        // being busy.
        UnlockButton.IsEnabled = !busy && HasPath;
        KillButton.IsEnabled = !busy && ProcessList.SelectedItem != null;
    }

    private bool HasPath => !string.IsNullOrWhiteSpace(PathBox.Text);

    private void PickFile_Click(object sender, RoutedEventArgs e)
    {
        var path = Prompt.PickFile("Choose the locked file", "All files (*.*)|*.*");
        if (path != null) { PathBox.Text = path; Check(); }
    }

    private void PickFolder_Click(object sender, RoutedEventArgs e)
    {
        var path = Prompt.PickFolder("Choose the locked folder");
        if (path != null) { PathBox.Text = path; Check(); }
    }

    private void Path_DragOver(object sender, DragEventArgs e)
    {
        // Only file-drop data shows a copy cursor; marking the event handled stops later handlers
        // from changing that effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Path_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        // Only the first dropped item is used, and a payload that is empty or not a string array
        // is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
        PathBox.Text = paths[0];
        Check();
    }

    private void ProcessList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Uses the same rule as OnBusyChanged so a new selection updates Kill without waiting for
        // a busy change.
        KillButton.IsEnabled = !IsBusy && ProcessList.SelectedItem != null;
    }

    private void Check_Click(object sender, RoutedEventArgs e) => Check();

    private async void Check()
    {
        // Trimming quotes accepts a pasted path such as "C:\a b.txt" with its surrounding quotes
        // still on it.
        var path = PathBox.Text.Trim().Trim('"');
        if (path.Length == 0)
        {
            Prompt.Info("Choose a file or folder first.", "NorraTia");
            return;
        }
        if (!System.IO.File.Exists(path) && !System.IO.Directory.Exists(path))
        {
            Prompt.Error($"That path does not exist:\n\n{path}", "NorraTia");
            return;
        }

        Log.WriteHeading($"Checking {path}");
        List<LockingProcess>? holders = null;
        // The delegate assigns holders, so it stays null when the lookup never completes normally.
        await RunAsync("Checking for locks", _ => holders = FileUnlockerUtils.GetLockingProcesses(path));

        if (holders is null) { ProcessList.ItemsSource = null; ResultText.Text = "Could not check"; return; } // the error was shown
        ProcessList.ItemsSource = holders;

        if (holders.Count == 0)
        {
            ResultText.Text = "Nothing is holding this open";
            Log.Success("No process is holding this path open. If Windows still refuses to delete it, the handle may belong to a system component — try a restart.");
        }
        else
        {
            ResultText.Text = $"{Format.Count(holders.Count, "process")} holding it open";
            Log.Warn($"{Format.Count(holders.Count, "process")} currently holds this path:");
            foreach (var h in holders) Log.Muted($"  {h.Name} (PID {h.Pid})");
        }
        // Unlock is enabled after any successful check, even one that found zero holders.
        UnlockButton.IsEnabled = true;
    }

    private void Kill_Click(object sender, RoutedEventArgs e)
    {
        if (ProcessList.SelectedItem is not LockingProcess proc) return;
        if (!Prompt.ConfirmDestructive($"Force {proc.Name} (PID {proc.Pid}) to close?\n\nUnsaved work in that program is lost.", "Close process")) return;

        Log.WriteHeading($"Closing {proc.Name}");
        bool killed = ProcessKiller.Kill(proc.Pid, proc.Name, Log.Sink);
        if (killed) Log.Success($"  Closed {proc.Name}.");
        else Log.Error($"  Could not close {proc.Name}.");
        // The check runs again whether or not the kill succeeded, so the list drops only processes
        // that really closed.
        Check();
    }

    private async void Unlock_Click(object sender, RoutedEventArgs e)
    {
        var path = PathBox.Text.Trim().Trim('"');
        if (path.Length == 0) return;
        if (!Prompt.ConfirmDestructive($"Close every process holding \"{path}\" open?\n\nUnsaved work in those programs is lost.", "Unlock")) return;

        Log.WriteHeading($"Unlocking {path}");
        bool ok = false;
        // ok stays false unless UnlockPath returns true, so a run that fails partway logs the
        // partial-release message.
        await RunAsync("Unlocking", _ => ok = FileUnlockerUtils.UnlockPath(path, Log.Sink));
        Log.Write(ok ? "The path should now be free." : "Some handles could not be released.");
        Check();
    }
}
