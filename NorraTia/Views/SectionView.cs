/*
 * Base class for section pages that runs at most one background job at a time and pairs each job
 * with a cancellation source. Subclasses are told through OnBusyChanged when busy state flips, and
 * through OnFirstShown on the first Loaded event. It also offers helpers for the status bar,
 * UI-thread dispatch, action tiles and shell-opening external targets.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using NorraTia.App.Controls;
using NorraTia.App.Infrastructure;

namespace NorraTia.App.Views
{
 public class SectionView : UserControl
 {
 /// <summary>
 /// Non-null only while RunAsync is running; Token and Cancel both read it.
 /// </summary>
 private CancellationTokenSource _cts;
 private bool _busy;
 private bool _initialized;

 public bool IsBusy
 {
 get { return _busy; }
 private set
 {
   // OnBusyChanged fires only on an actual change, never for a repeated value.
   if (_busy == value) return;
   _busy = value;
   OnBusyChanged(value);
 }
 }

 protected CancellationToken Token { get { return _cts == null ? CancellationToken.None : _cts.Token; } }

 protected virtual void OnBusyChanged(bool busy) { }

 public SectionView()
 {
 // Loaded can fire again whenever the control re-enters the visual tree, so the flag keeps
 // OnFirstShown to a single call.
 Loaded += (s, e) =>
 {
  if (_initialized) return;
  _initialized = true;
  OnFirstShown();
 };
 }

 protected virtual void OnFirstShown() { }

 /// <summary>Shows a message on the main window's status bar.</summary>
 protected void SetStatus(string message)
 {
 MainWindow main = MainWindow.Instance;
 if (main != null) main.SetStatus(message);
 }

 protected void OnUi(Action action)
 {
 // Runs inline when already on the UI thread; otherwise it is queued, and the caller does not wait
 // for it.
 if (Dispatcher.CheckAccess()) action();
 else Dispatcher.BeginInvoke(action);
 }

 /// <summary>Runs work on a background thread and keeps the window responsive.</summary>
 protected async Task RunAsync(string statusLabel, Action<CancellationToken> work, Action onComplete = null)
 {
 // A call made while a job is running returns at once without running the work or reporting
 // anything.
 if (IsBusy) return;

 _cts = new CancellationTokenSource();
 IsBusy = true;
 BusyCursor.Begin();
 SetStatus(statusLabel);

 Exception failure = null;

 try
 {
  CancellationToken token = _cts.Token;
  // Passing the token means that if cancellation arrives before the task starts, the work never
  // runs.
  await Task.Run(() => work(token), token);

  SetStatus(statusLabel + " — done");
 }
 catch (OperationCanceledException)
 {
  SetStatus(statusLabel + " — canceled");
 }
 catch (Exception ex)
 {
  SetStatus(statusLabel + " — failed");
  failure = ex;
 }
 finally
 {
  // Busy is cleared and the source disposed before onComplete, so onComplete may start another
  // run. BusyCursor.End sits in an inner finally so the cursor is restored even if onComplete
  // throws.
  IsBusy = false;

  if (_cts != null)
  {
   _cts.Dispose();
   _cts = null;
  }

  try
  {
   if (onComplete != null) onComplete();
  }
  finally
  {
   BusyCursor.End();
  }
 }

 // Only non-cancellation errors reach this dialog, and only after all cleanup has finished.
 if (failure != null) Prompt.Error(failure.Message);
 }

 protected void Cancel()
 {
 // Copied to a local because RunAsync's finally can null the field at any time; any exception from
 // Cancel is ignored.
 CancellationTokenSource cts = _cts;
 if (cts != null && !cts.IsCancellationRequested)
 {
  try { cts.Cancel(); } catch { }
 }
 }

 protected static T Selected<T>(Selector selector) where T : class
 {
 return selector == null ? null : selector.SelectedItem as T;
 }

 /// <summary>Adds a one-button tile to the current view's panel.</summary>
 protected static ActionTile AddTile(System.Windows.Controls.Panel host, string glyph, string title, string detail, Action action, double width = 268)
 {
 ActionTile tile = ActionTile.Create(glyph, title, detail, action);
 tile.Width = width;
 tile.Margin = new System.Windows.Thickness(0, 0, 10, 10);
 host.Children.Add(tile);

 return tile;
 }

 protected static void SetTilesEnabled(System.Windows.Controls.Panel host, bool enabled)
 {
 foreach (object child in host.Children)
 {
  ActionTile tile = child as ActionTile;
  if (tile != null) tile.IsEnabled = enabled;
 }
 }

 protected static void OpenExternal(string target)
 {
 try
 {
  // Shell execution lets the target be a URL, folder or document opened by its associated program;
  // failures are shown in a dialog.
  System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = target, UseShellExecute = true });
 }
 catch (Exception ex)
 {
  Prompt.Error("Could not open " + target + "\n\n" + ex.Message);
 }
 }
 }
}
