using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using NorraTia.App.Dialogs;

namespace NorraTia.App.Infrastructure
{
    /// <summary>
    /// Startup and manual update checks, behind Settings.CheckForUpdates.
    ///
    /// No threads: the fetch is async and the delay is a Task.Delay, so
    /// everything resumes on the UI dispatcher.
    /// </summary>
    internal static class UpdatePrompt
    {
        // Let the main window finish drawing before anything pops over it.
        private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(6);
        /// <summary>
        /// Only guards Start; CheckNowAsync is never blocked by it.
        /// </summary>
        private static bool _ran;

        /// <summary>Fire-and-forget: called once the main window is shown.</summary>
        public static void Start(Window? owner)
        {
            if (SmokeCapture.Enabled)
                return;
            // The startup check runs at most once per process.
            if (_ran)
                return;
            _ran = true;
            // The task is discarded; on the startup path every result message is null anyway.
            _ = RunAsync(owner, manual: false);
        }

        /// <summary>
        /// Forced check from the UI's Check-for-updates button: ignores the
        /// interval and skip-list gates, and returns a result message for the
        /// caller to show.
        /// </summary>
        public static Task<string?> CheckNowAsync(Window? owner)
            => RunAsync(owner, manual: true);

        private static async Task<string?> RunAsync(Window? owner, bool manual)
        {
            if (!manual)
            {
                if (!Settings.Instance.CheckForUpdates)
                    return null;
                // The interval is measured from the last attempt, successful or not.
                if (DateTime.UtcNow - Settings.Instance.LastUpdateCheckUtc < UpdateChecker.CheckInterval)
                    return null;

                // The delay comes after the cheap gates, so a check that is switched off or too
                // recent returns at once.
                try { await Task.Delay(StartupDelay); }
                catch { /* shutting down — fine */ }
            }

            var info = await UpdateChecker.FetchAsync();
            // Record the attempt whatever it got, so an unreachable server
            // doesn't turn the startup fetch into something that runs more
            // often than it was asked to.
            Settings.Instance.LastUpdateCheckUtc = DateTime.UtcNow;
            Settings.Instance.Save();
            // A null result is treated as an unreachable server; only a manual check reports it.
            if (info == null)
                return manual ? "Could not reach product-site.example. Try again later." : null;

            var current = UpdateChecker.CurrentVersion;
            if (!UpdateChecker.IsNewer(info.LatestVersion, current))
                return manual ? $"NorraTia {current.ToString(3)} is the latest version." : null;

            // Only the startup check honours the skip list, and versions are compared as
            // case-insensitive strings.
            if (!manual && string.Equals(Settings.Instance.SkippedUpdateVersion,
                                         info.LatestVersion, StringComparison.OrdinalIgnoreCase))
                return null;

            Show(owner, info, current);
            // When Show ran the dialog inline, this message is returned only after the dialog
            // closes.
            return manual ? $"NorraTia {info.LatestVersion} is available." : null;
        }

        /// <summary>
        /// UpdateWindow is a WPF window, but Dispatcher.BeginInvoke makes this
        /// safe to call from whichever synchronisation context the fetch came
        /// back on.
        /// </summary>
        private static void Show(Window? owner, UpdateInfo info, Version current)
        {
            void Present()
            {
                try
                {
                    var dlg = new UpdateWindow(info, current);
                    // The dialog gets an owner only when that window is loaded and visible;
                    // otherwise it opens unowned.
                    if (owner != null && owner.IsLoaded && owner.IsVisible)
                        dlg.Owner = owner;
                    dlg.ShowDialog();

                    // Skip is recorded by whoever ran the prompt. The manual
                    // check re-prompts regardless, because it ignores the
                    // skip list.
                    if (dlg.Skipped)
                    {
                        Settings.Instance.SkippedUpdateVersion = info.LatestVersion;
                        Settings.Instance.Save();
                    }
                }
                catch
                {
                    // A dialog that fails to appear is not worth crashing for.
                }
            }

            var app = Application.Current;
            // With no Application the dialog is dropped, yet a manual check still says an update
            // is available.
            if (app == null)
                return;
            // On the UI thread the modal dialog runs before Show returns; otherwise it is queued
            // and Show returns at once.
            if (app.Dispatcher.CheckAccess())
                Present();
            else
                app.Dispatcher.BeginInvoke(Present);
        }
    }
}
