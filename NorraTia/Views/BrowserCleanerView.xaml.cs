/*
 * Lets the user clear chosen kinds of data from the browser profiles found for the current user.
 * Scan finds profiles and measures every data kind for each one in the background, then fills
 * ProfileList with per-profile sizes and warns about running browsers. Clean_Click takes the
 * checked profiles and kinds, asks for confirmation, clears each kind in each profile, then
 * rescans without clearing the log.
 */
using System.Windows;
using NorraTia.App.Controls;
using NorraTia.Services;

namespace NorraTia.App.Views;

public partial class BrowserCleanerView : SectionView
{
    public BrowserCleanerView()
    {
        InitializeComponent();
        // Data kinds come from the service and start checked according to their DefaultOn flag;
        // Tag keeps the kind object for Clean_Click.
        KindList.SetItems(BrowserCleanerService.GetDataKinds(), kind => new CheckItem
        {
            Group = "Data",
            Name = kind.Name,
            Description = kind.Description,
            Tag = kind,
            IsChecked = kind.DefaultOn,
        });
    }

    protected override void OnFirstShown() => Scan();
    /// <summary>
    /// When not busy, Clean is enabled only if the last scan listed at least one profile.
    /// </summary>
    protected override void OnBusyChanged(bool busy) { ScanButton.IsEnabled = !busy; CleanButton.IsEnabled = !busy && ProfileList.AllItems.Count > 0; }

    private void Scan_Click(object sender, RoutedEventArgs e) => Scan();

    private async void Scan(bool clearLog = true)
    {
        if (clearLog) Log.Clear(); // kept after an action, so its results stay readable
        Log.WriteHeading("Looking for browser profiles");

        List<BrowserProfile>? profiles = null;
        var sizes = new Dictionary<string, long>();

        await RunAsync("Scanning browsers", token =>
        {
            profiles = BrowserCleanerService.FindProfiles();
            var kinds = BrowserCleanerService.GetDataKinds();
            foreach (var profile in profiles)
            {
                token.ThrowIfCancellationRequested();
                // The size shown is the sum over all data kinds, not just the checked ones; the
                // token is checked once per profile, so a cancel takes effect between profiles.
                var total = kinds.Sum(k => BrowserCleanerService.MeasureKind(profile, k));
                sizes[profile.Path] = total;
            }
        });

        // profiles is null when the background scan did not assign it, so the previous list and
        // summary are left as they were.
        if (profiles is null) return;

        if (profiles.Count == 0)
        {
            ProfileList.Clear();
            SummaryText.Text = "No browsers found";
            Log.Warn("No supported browser profiles were found for this user.");
            CleanButton.IsEnabled = false;
            return;
        }

        ProfileList.SetItems(profiles, profile =>
        {
            // A profile missing from sizes leaves size at 0.
            sizes.TryGetValue(profile.Path, out var size);
            var item = new CheckItem
            {
                Group = profile.Browser,
                Name = profile.ProfileName,
                Tag = profile,
                IsChecked = true,
            };
            // Profiles holding more than 200 MiB (209,715,200 bytes) are flagged Warn.
            item.SetStatus(Infrastructure.Format.Bytes(size), size > 200L * 1024 * 1024 ? MetricState.Warn : MetricState.Neutral);
            return item;
        });

        var total = sizes.Values.Sum();
        SummaryText.Text = Infrastructure.Format.Count(profiles.Count, "profile") + " · " + Infrastructure.Format.Bytes(total);
        Log.Success(Infrastructure.Format.Count(profiles.Count, "profile") + " found, " + Infrastructure.Format.Bytes(total) + " of clearable data.");

        var running = BrowserCleanerService.RunningBrowsers(profiles).ToList();
        ShowRunningWarning(running);
        CleanButton.IsEnabled = true;
    }

    private void ShowRunningWarning(List<string> running)
    {
        if (running.Count == 0)
        {
            RunningWarning.Visibility = Visibility.Collapsed;
            return;
        }
        // Names are joined with "and" and the verb follows the count, so two browsers read "A and
        // B are running".
        RunningText.Text = string.Join(" and ", running) + (running.Count == 1 ? " is" : " are") +
                           " running. Close it before cleaning — files that are open cannot be deleted.";
        RunningWarning.Visibility = Visibility.Visible;
        Log.Warn(string.Join(", ", running) + " currently running; some files will be skipped.");
    }

    private async void Clean_Click(object sender, RoutedEventArgs e)
    {
        var profiles = ProfileList.CheckedItems.Select(i => i.TagAs<BrowserProfile>()).ToList();
        var kinds = KindList.CheckedItems.Select(i => i.TagAs<BrowserDataKind>()).ToList();

        if (profiles.Count == 0 || kinds.Count == 0)
        {
            Infrastructure.Prompt.Info("Pick at least one browser and one kind of data.", "NorraTia");
            return;
        }

        // Only the Cookies, History and Storage ids add the sign-out warning to the confirmation
        // text.
        var loseSessions = kinds.Any(k => k.Id is "Cookies" or "History" or "Storage");
        var question = "Clear " + string.Join(", ", kinds.Select(k => k.Name.ToLowerInvariant())) +
                       " from " + Infrastructure.Format.Count(profiles.Count, "browser profile") + "?";
        if (loseSessions)
            question += "\n\nThis signs you out of websites and clears history. It cannot be undone.";

        if (!Infrastructure.Prompt.ConfirmDestructive(question, "Clean browser data"))
            return;

        Log.WriteHeading("Cleaning browser data");
        var freed = 0L;

        // freed is summed inside the background work and read after the await; each Clean call's
        // result is added for one kind in one profile.
        await RunAsync("Cleaning browser data", token =>
        {
            foreach (var profile in profiles)
            {
                token.ThrowIfCancellationRequested();
                Log.Write($"{profile.Browser} — {profile.ProfileName}");
                foreach (var kind in kinds)
                {
                    var n = BrowserCleanerService.Clean(profile, kind, Log.Sink);
                    freed += n;
                    Log.Muted($"  {kind.Name}: {Infrastructure.Format.Bytes(n)}");
                }
            }
        });

        Log.WriteHeading("Done");
        Log.Write("Freed " + Infrastructure.Format.Bytes(freed) + ".");
        SetStatus("Freed " + Infrastructure.Format.Bytes(freed) + " of browser data");
        // Rescanning refreshes the sizes and the running-browser warning.
        Scan(clearLog: false);
    }
}
