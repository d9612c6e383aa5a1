/*
 * Lets the user tick maintenance tasks from MaintenanceRunner's catalog and either run them now on
 * a background thread or register them as a recurring scheduled task. Each row's Tag holds a task
 * ID. The ticked IDs are saved on every selection change, and again before scheduling or running
 * now. Schedule status and recent run logs are read when the view is first shown, and again after
 * each schedule change or manual run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorraTia.App.Controls;
using NorraTia.App.Dialogs;
using NorraTia.App.Infrastructure;

namespace NorraTia.App.Views
{
 public partial class ScheduledMaintenanceView : SectionView
 {
 public ScheduledMaintenanceView()
 {
 InitializeComponent();

 // Labels are built from a fixed date with the invariant culture so each reads as HH:mm; hour 3
 // gives "03:00". That text is what RegisterSchedule receives as the time.
 for (int hour = 0; hour < 24; hour++)
 HourBox.Items.Add(new ComboBoxItem { Content = new DateTime(2000, 1, 1, hour, 0, 0).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) });
 // Index 3 is "03:00", matching the fallback used in Schedule_Click.
 HourBox.SelectedIndex = 3;

 BuildTasks();
 }

 protected override void OnFirstShown() => RefreshSchedule();

 protected override void OnBusyChanged(bool busy)
 {
 RunNowButton.IsEnabled = !busy;
 ScheduleButton.IsEnabled = !busy;
 UnscheduleButton.IsEnabled = !busy;
 }

 private void BuildTasks()
 {
 // Saved IDs are matched case-insensitively, and a null result is treated as nothing saved.
 var enabled = new HashSet<string>(MaintenanceRunner.LoadEnabledTasks() ?? new List<string>(), StringComparer.OrdinalIgnoreCase);

 // With no saved IDs, each task falls back to EnabledDefault. Once any ID is saved, only saved IDs
 // are ticked: if only "a" is saved, only task a starts ticked. Saving an empty selection makes
 // the next load use the defaults again.
 TaskList.SetItems(MaintenanceRunner.AvailableTasks, task => new CheckItem
 {
  Group = "Maintenance tasks",
  Name = task.Title,
  Description = task.Group,
  Tag = task.Id,
  IsChecked = enabled.Count > 0 ? enabled.Contains(task.Id) : task.EnabledDefault
 });

 // Subscribed after SetItems, so the initial ticks are not written back while the list is being
 // filled.
 TaskList.SelectionChanged += (s, e) => SaveSelection();
 }

 private void SaveSelection()
 {
 try
 {
  // Errors are reported instead of thrown, so a failed save does not stop Schedule_Click or
  // RunNow_Click, which call this first.
  MaintenanceRunner.SaveEnabledTasks(TaskList.CheckedItems.Select(i => Convert.ToString(i.Tag)).ToList());
 }
 catch (Exception ex) { Prompt.Error("Could not save the ticked tasks: " + ex.Message); }
 }

 private void RefreshSchedule()
 {
 bool scheduled = MaintenanceRunner.IsScheduled();

 if (scheduled)
 {
  ScheduleTitle.Text = "Scheduled";
  string next = MaintenanceRunner.GetNextRunTime();
  string last = MaintenanceRunner.GetLastRunTime();
  string cadence = MaintenanceRunner.GetScheduleDescription();

  var parts = new List<string>();
  if (!string.IsNullOrWhiteSpace(cadence)) parts.Add(cadence);
  if (!string.IsNullOrWhiteSpace(next)) parts.Add("Next run " + next);
  if (!string.IsNullOrWhiteSpace(last)) parts.Add("Last run " + last);

  // Only the non-blank pieces are joined; if all three are blank, a generic line is shown instead.
  ScheduleDetail.Text = parts.Count > 0 ? string.Join("  ·  ", parts) : "NorraTia runs the ticked tasks automatically.";
 }
 else
 {
  ScheduleTitle.Text = "Not scheduled";
  ScheduleDetail.Text = "Pick the tasks you want, choose when, then select Schedule.";
 }

 // RunNow_Click calls this after its run, which replaces the unconditional enable applied by
 // OnBusyChanged(false).
 UnscheduleButton.IsEnabled = scheduled;

 // Appended to the log on every refresh without clearing it, showing at most the first ten
 // entries.
 var logs = MaintenanceRunner.GetRecentLogs();
 if (logs.Count > 0)
 {
  Log.WriteHeading("Recent runs");
  foreach (string line in logs.Take(10)) Log.Muted("  " + line);
 }
 }

 private void Schedule_Click(object sender, RoutedEventArgs e)
 {
 if (TaskList.CheckedItems.ToList().Count == 0)
 {
  Prompt.Info("Tick at least one task to run.");
  return;
 }

 SaveSelection();

 // Fallbacks used when a combo box has no ComboBoxItem selected.
 string frequency = TextOf(FrequencyBox) ?? "Weekly";
 string time = TextOf(HourBox) ?? "03:00";

 // Weekly schedules are always registered for Sunday; other frequencies pass no day.
 string day = frequency.Equals("Weekly", StringComparison.OrdinalIgnoreCase) ? "SUN" : null;

 Log.WriteHeading("Registering the scheduled task");
 // Runs synchronously on the UI thread rather than through RunAsync. Power and missed-run options
 // are fixed here.
 MaintenanceRunner.RegisterSchedule(frequency, day, time, acOnly: false, runMissed: true, log: Log.Sink);
 RefreshSchedule();
 }

 private void Unschedule_Click(object sender, RoutedEventArgs e)
 {
 if (!Prompt.Confirm("Stop running NorraTia maintenance automatically?", "Remove schedule")) return;

 Log.WriteHeading("Removing the scheduled task");
 MaintenanceRunner.UnregisterSchedule(Log.Sink);
 RefreshSchedule();
 }

 private async void RunNow_Click(object sender, RoutedEventArgs e)
 {
 // The IDs are copied on the UI thread so the background work never touches the list control.
 List<string> tasks = TaskList.CheckedItems.Select(i => Convert.ToString(i.Tag)).ToList();
 if (tasks.Count == 0)
 {
  Prompt.Info("Tick at least one task to run.");
  return;
 }

 SaveSelection();
 Log.WriteHeading("Running " + Format.Count(tasks.Count, "task"));

 await RunAsync("Running maintenance", token =>
 {
  foreach (string id in tasks)
  {
   token.ThrowIfCancellationRequested();
   // One failing task is logged and the rest still run; cancellation is only checked between
   // tasks.
   try { MaintenanceRunner.RunTask(id, Log.Sink); }
   catch (Exception ex) { Log.Error("  " + id + " failed: " + ex.Message); }
  }
 });

 // Printed after RunAsync returns, which includes runs that were canceled or failed, because
 // RunAsync catches those cases itself.
 Log.Success("Maintenance finished.");
 RefreshSchedule();
 }

 /// <summary>
 /// Returns null when nothing is selected or the selection is not a ComboBoxItem.
 /// </summary>
 private static string TextOf(ComboBox box)
 {
 ComboBoxItem item = box.SelectedItem as ComboBoxItem;
 return item != null ? Convert.ToString(item.Content) : null;
 }
 }
}
