/*
 * Shows a fixed catalog of repair actions as a grouped checklist and runs the ticked ones on a
 * background thread through SectionView.RunAsync. Each catalog entry pairs its display text with a
 * delegate that takes a log callback and returns a RepairResult. The list item's Tag carries the
 * entry back to Run_Click, which recovers the delegate from it. Before the batch starts, the
 * startup-manager entry is taken out and opened as a modal window. When the restore-point box is
 * ticked, a restore point is made once, ahead of the other repairs. Outcomes are tallied into
 * succeeded, skipped and failed counts for a closing summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NorraTia.App.Controls;
using NorraTia.App.Dialogs;
using NorraTia.App.Infrastructure;

namespace NorraTia.App.Views
{
 public partial class RepairToolsView : SectionView
 {
 /// <summary>
 /// Static, so every instance of the view shares it; the Category string is what the checklist
 /// groups items under.
 /// </summary>
 private static readonly Utility[] Catalog =
 {
 U("Disk & storage", "Clear temporary files", "Empties %TEMP% and the Windows temp folder.", RepairUtilities.ClearTempFiles),
 U("Disk & storage", "Run Disk Cleanup", "Runs cleanmgr with every safe category selected.", RepairUtilities.RunDiskCleanup),
 U("Disk & storage", "Empty Recycle Bin", "Permanently deletes everything in the Recycle Bin.", RepairUtilities.EmptyRecycleBin),
 U("Disk & storage", "Schedule disk check", "Queues chkdsk /f /r on C: for the next restart.", RepairUtilities.ScheduleChkdsk),
 U("Network", "Flush DNS cache", "Clears cached name lookups (ipconfig /flushdns).", RepairUtilities.FlushDns),
 U("Network", "Reset Winsock and TCP/IP", "Rebuilds the network stack. Needs a restart.", RepairUtilities.ResetWinsock),
 U("Network", "Use Google and Cloudflare DNS", "Sets 8.8.8.8 and 1.1.1.1 on active adapters.", RepairUtilities.SetDnsGoogleCloudflare),
 U("Network", "Release and renew DHCP", "Asks the router for a fresh IP address.", RepairUtilities.ReleaseDhcp),
 U("Security", "Enable Windows Firewall", "Turns the firewall on for all profiles.", RepairUtilities.EnableFirewall),
 U("Security", "Enable Windows Defender", "Re-enables Defender and updates its signatures.", RepairUtilities.EnableDefender),
 U("Security", "Enable UAC", "Turns User Account Control back on. Needs a restart.", RepairUtilities.EnableUac),
 U("Security", "Check for Windows updates", "Triggers a detection pass and opens Windows Update.", RepairUtilities.TriggerWindowsUpdate),
 U("System repair", "Run SFC /scannow", "Verifies and repairs protected system files. Slow.", RepairUtilities.RunSfc),
 U("System repair", "Run DISM /RestoreHealth", "Repairs the component store SFC depends on. Slow.", RepairUtilities.RunDism),
 U("System repair", "Create a restore point", "Snapshots the system so changes can be rolled back.", RepairUtilities.CreateRestorePoint),
 U("System repair", "Reset Windows Search index", "Rebuilds the search index from scratch.", RepairUtilities.ResetSearchIndex),
 U("Cleanup & maintenance", "Clean the hosts file", "Restores the default hosts file, keeping a backup.", RepairUtilities.CleanHostsFile),
 U("Cleanup & maintenance", "Manage startup programs", "Opens the startup manager.", RepairUtilities.ManageStartupPrograms),
 U("Cleanup & maintenance", "Clear browser caches", "Deletes Chrome and Edge cache folders.", RepairUtilities.ClearBrowserCaches)
 };

 /// <summary>
 /// Compact factory so each catalog row fits on one line; Method receives the log sink and returns
 /// the repair's outcome.
 /// </summary>
 private static Utility U(string category, string name, string description,
 Func<Action<string>, RepairResult> method)
 => new Utility { Category = category, Name = name, Description = description, Method = method };

 private sealed class Utility
 {
 public string Category, Name, Description;
 /// <summary>
 /// Run_Click compares this with == against specific RepairUtilities methods, and delegate equality
 /// matches on the target method. The startup and restore-point entries must therefore keep
 /// referring to exactly those methods.
 /// </summary>
 public Func<Action<string>, RepairResult> Method;
 }

 public RepairToolsView()
 {
 InitializeComponent();

 // The saved value is applied before the handlers are attached, so setting the initial state does
 // not write the setting back.
 RestorePointCheck.IsChecked = Settings.Instance.CreateRestorePoint;
 RestorePointCheck.Checked += (s, e) => SaveRestorePointPreference(true);
 RestorePointCheck.Unchecked += (s, e) => SaveRestorePointPreference(false);

 // The Utility itself goes into Tag so Run_Click can read back the delegate for each ticked row.
 List.SetItems(Catalog, u => new CheckItem { Group = u.Category, Name = u.Name, Description = u.Description, Tag = u });
 Log.Muted("Pick the repairs you want, then choose Run selected.");
 }

 /// <summary>
 /// Persists on every toggle, so the choice survives even if no repair is ever run.
 /// </summary>
 private static void SaveRestorePointPreference(bool value)
 {
 Settings.Instance.CreateRestorePoint = value;
 Settings.Instance.Save();
 }

 /// <summary>
 /// Allows one run at a time: Run is off while busy, and Cancel is only usable while busy.
 /// </summary>
 protected override void OnBusyChanged(bool busy)
 {
 RunButton.IsEnabled = !busy;
 CancelButton.IsEnabled = busy;
 }

 private void Cancel_Click(object sender, RoutedEventArgs e)
 {
 // Cancellation is cooperative: the token is only checked between repairs, so the repair in
 // progress runs to the end.
 Log.Warn("Canceling after the current step finishes...");
 Cancel();
 }

 private void Startup_Click(object sender, RoutedEventArgs e) => OpenStartupManager();

 private void OpenStartupManager()
 {
 var window = new StartupManagerWindow { Owner = Window.GetWindow(this) };
 window.ShowDialog();
 }

 private async void Run_Click(object sender, RoutedEventArgs e)
 {
 List<Utility> selected = List.CheckedItems.Select(r => r.TagAs<Utility>()).ToList();
 if (selected.Count == 0)
 {
 Prompt.Info("Select at least one repair to run.");
 return;
 }

 // The startup manager is an interactive window and cannot run inside the background work. It is
 // removed from the batch and shown modally first, and ShowDialog blocks until it closes. If it
 // was the only choice, nothing else runs.
 Utility startup = selected.FirstOrDefault(u => u.Method == RepairUtilities.ManageStartupPrograms);
 if (startup != null)
 {
 selected.Remove(startup);
 OpenStartupManager();
 if (selected.Count == 0) return;
 }

 // When the box is ticked, a listed "Create a restore point" entry is dropped so it is not made
 // twice. For example, ticking the box plus SFC and the restore-point entry leaves one listed
 // repair, with the restore point made up front.
 bool restorePoint = RestorePointCheck.IsChecked == true;
 if (restorePoint)
 selected.RemoveAll(u => u.Method == RepairUtilities.CreateRestorePoint);

 Log.Clear();
 // The count reflects the list after the removals above, so the up-front restore point is not
 // included.
 Log.WriteHeading("Running " + Format.Count(selected.Count, "repair"));

 // These are written by the lambda on the worker thread and read back after the await. The
 // up-front restore point is never counted in them.
 int succeeded = 0, skipped = 0, failed = 0;

 await RunAsync("Running repairs", token =>
 {
 // A failed result here only logs a warning and the batch goes on. An exception thrown here,
 // unlike in the loop, escapes to RunAsync, which ends the whole run and shows the error.
 if (restorePoint)
 {
 Log.Write("Creating a restore point first...");
 RepairResult result = RepairUtilities.CreateRestorePoint(Log.Sink);
 if (result.Success) Log.Success("  Restore point created."); else Log.Warn("  Restore point not created: " + result.Message);
 }

 foreach (Utility utility in selected)
 {
 // Throws OperationCanceledException, which RunAsync catches and reports as canceled; the summary
 // below still prints the counts reached so far.
 token.ThrowIfCancellationRequested();
 Log.WriteHeading(utility.Name);

 RepairResult result;
 // An exception from one repair counts as a failure and the loop moves on to the next.
 try { result = utility.Method(Log.Sink); }
 catch (Exception ex) { Log.Error("  Failed: " + ex.Message); failed++; continue; }

 // A null result counts as failed without a log line. Success is checked before Skipped, so a
 // result with both flags set counts as succeeded.
 if (result == null) { failed++; }
 else if (result.Success) { Log.Success("  Done. " + result.Message); succeeded++; }
 else if (result.Skipped) { Log.Warn("  Skipped. " + result.Message); skipped++; }
 else { Log.Error("  Failed. " + result.Message); failed++; }
 }
 });

 // Runs once RunAsync returns, whether the batch finished, was canceled or failed.
 Log.WriteHeading("Summary");
 Log.Write(succeeded + " succeeded, " + skipped + " skipped, " + failed + " failed.");
 }
 }
}
