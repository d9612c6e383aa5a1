/*
 * Builds and drives the settings page, where each control writes straight into the shared
 * Settings.Instance and saves it at once, with no separate apply step. The constructor first
 * copies the stored values into the controls, then fills the theme, startup, license, paths and
 * about sections. Theme, startup and license handlers change state through ThemeManager, Settings
 * or the license classes, then call the matching Sync or Refresh method so the view shows the new
 * state again. The license status, the paths list and the about facts are rows created in code and
 * added to panels declared in the XAML.
 */
namespace NorraTia.App.Views;

using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using NorraTia.App.Dialogs;
using NorraTia.App.Infrastructure;

/// <summary>
/// Settings — appearance, startup, license and product information.
/// </summary>
public partial class SettingsView : SectionView
{
    public SettingsView()
    {
        InitializeComponent();
        // Setting IsChecked from code does not raise Click, so these lines load the saved values
        // without running the handlers that call Save.
        RestorePointCheck.IsChecked = Settings.Instance.CreateRestorePoint;
        UpdateCheck.IsChecked = Settings.Instance.CheckForUpdates;

        SyncThemeButtons();
        SyncStartupButtons();
        RefreshLicense();
        BuildPaths();
        BuildAbout();

        // Keeps the three theme buttons correct when the theme is changed somewhere other than
        // this page.
        ThemeManager.ThemeChanged += (_, _) => SyncThemeButtons();
    }

    // ---- Appearance --------------------------------------------------------

    private void SyncThemeButtons()
    {
        SystemTheme.IsChecked = ThemeManager.Current == AppTheme.System;
        LightTheme.IsChecked = ThemeManager.Current == AppTheme.Light;
        DarkTheme.IsChecked = ThemeManager.Current == AppTheme.Dark;
    }

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton button) return;
        // The button's Tag holds the enum name, so Tag "Dark" applies AppTheme.Dark; a missing or
        // unparseable Tag becomes an empty string here and falls back to System.
        ThemeManager.Apply(Enum.TryParse<AppTheme>(Convert.ToString(button.Tag), out var t) ? t : AppTheme.System);
        // Re-syncing unchecks the other two toggles, so the three act as one exclusive choice.
        SyncThemeButtons();
    }

    // ---- Startup -----------------------------------------------------------

    private void SyncStartupButtons()
    {
        var mode = Settings.Instance.StartupMode;
        AskStartup.IsChecked = mode == StartupMode.Ask;
        FullStartup.IsChecked = mode == StartupMode.Full;
        WizardStartup.IsChecked = mode == StartupMode.Wizard;
    }

    private void StartupMode_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton button) return;
        // As with the theme buttons, a Tag that does not parse falls back to Ask rather than
        // leaving the old mode in place.
        Settings.Instance.StartupMode = Enum.TryParse<StartupMode>(Convert.ToString(button.Tag), out var m) ? m : StartupMode.Ask;
        Settings.Instance.Save();
        // The save happens before the resync, so the buttons always show the mode that was
        // persisted.
        SyncStartupButtons();
    }

    private void RestorePoint_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, and comparing it to true turns the indeterminate state
        // into false.
        Settings.Instance.CreateRestorePoint = RestorePointCheck.IsChecked == true;
        Settings.Instance.Save();
    }

    private void UpdateCheck_Click(object sender, RoutedEventArgs e)
    {
        Settings.Instance.CheckForUpdates = UpdateCheck.IsChecked == true;
        Settings.Instance.Save();
        UpdateStatusText.Text = "";   // a stale result would now be out of date
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled for the whole await, so a second click cannot start an
        // overlapping check.
        CheckUpdateButton.IsEnabled = false;
        UpdateStatusText.Text = "Checking...";
        try
        {
            // A null result from the check is shown as an empty status line instead of leaving
            // "Checking..." on screen.
            UpdateStatusText.Text = await UpdatePrompt.CheckNowAsync(Window.GetWindow(this)) ?? "";
        }
        finally
        {
            // This runs in finally, so the button is enabled again even when the check throws.
            CheckUpdateButton.IsEnabled = true;
        }
    }

    // ---- License -----------------------------------------------------------

    private void RefreshLicense()
    {
        HwidBox.Text = HardwareFingerprint.GetHardwareId();
        // Clearing first lets this method run again after a check, activation or deactivation
        // without duplicating rows.
        LicenseFacts.Children.Clear();
        AddLicenseFact("Bound to", HardwareFingerprint.DriveDescription);
        AddLicenseFact("Stored in", LicenseStore.DescribeStorage());

        // With the override active, no token is read or validated and the manual check button
        // stays disabled.
        if (LicenseValidator.IsDeveloperOverrideActive())
        {
            SetLicenseStatus("Unlicensed build — license checks compiled out", "WarningBrush");
            CheckNowButton.IsEnabled = false;
            return;
        }

        var token = LicenseStore.Read();
        if (string.IsNullOrEmpty(token))
        {
            var days = LicenseValidator.UnactivatedDaysRemaining();
            // `days is > 0` is false for null, zero and negative values, all of which show just
            // "Not activated"; for example 1 gives "1 day left" and 5 gives "5 days left".
            SetLicenseStatus(days is > 0
                    ? $"Not activated — {days} day{(days == 1 ? "" : "s")} left to try NorraTia"
                    : "Not activated",
                "DangerBrush");
            return;
        }

        var status = LicenseValidator.Validate(token);
        var expires = LicenseValidator.GetExpiryDate(token);
        // A missing expiry date reads as "an unknown date", so every status sentence below still
        // reads correctly.
        var when = expires is { } d ? d.ToString("d MMMM yyyy") : "an unknown date";

        // These two rows are added only when a token is stored, so an unactivated install shows
        // just the binding and storage rows.
        AddLicenseFact("Last verified", DescribeLastVerified());
        AddLicenseFact("Next check", DescribeNextCheck());

        switch (status)
        {
            case LicenseStatus.Valid:
                // A valid license reads as a trial or a full license depending on the stored trial
                // flag, with the same expiry date.
                SetLicenseStatus((LicenseStore.ReadTrialFlag() ? "Trial until " : "Active until ") + when, "SuccessBrush");
                break;
            case LicenseStatus.Expired:
                SetLicenseStatus($"Expired on {when}", "DangerBrush");
                break;
            case LicenseStatus.WrongDevice:
                SetLicenseStatus("Issued for different hardware", "DangerBrush");
                break;
            default:
                SetLicenseStatus("Invalid — please re-activate", "DangerBrush");
                break;
        }
    }

    /// <summary>How long ago the license was last confirmed with the server, or that it hasn't been yet.</summary>
    private static string DescribeLastVerified()
    {
        // A stored value is converted to local time for display; null means no online confirmation
        // has been recorded yet.
        var last = LicenseStore.ReadLastValidated();
        return last is null
            ? "Not yet — NorraTia will check on the next launch"
            : last.Value.ToLocalTime().ToString("d MMMM yyyy, HH:mm");
    }

    /// <summary>When the background check is next due.</summary>
    private static string DescribeNextCheck()
    {
        // A null due time is shown as due now rather than as an error.
        var due = LicenseValidator.NextOnlineCheckUtc();
        return due is null
            ? "Due now — NorraTia will check shortly"
            : due.Value.ToLocalTime().ToString("d MMMM yyyy, HH:mm") +
              " (every 3 days; NorraTia keeps working offline until then)";
    }

    private async void CheckNow_Click(object sender, RoutedEventArgs e)
    {
        CheckNowButton.IsEnabled = false;
        SetActivateResult("Checking with the licensing server…", "TextSecondaryBrush");

        LicenseStatus? outcome;
        using (BusyCursor.Show())   // held across the network round-trip, not just this click handler
        {
            // A null outcome is shown below as a check that is already running, and any other
            // value as confirmed or as the activation window's error text.
            outcome = await LicenseHeartbeat.CheckAsync(queued: true);
        }

        if (outcome is null)
            SetActivateResult("A license check is already running.", "TextSecondaryBrush");
        else if (outcome == LicenseStatus.Valid)
            SetActivateResult("License confirmed.", "SuccessBrush");
        else
            SetActivateResult(ActivationWindow.ErrorMessage(outcome.Value), "DangerBrush");

        CheckNowButton.IsEnabled = true;
        // The refresh rebuilds the fact rows, so "Last verified" and "Next check" show the result
        // of the check that just finished.
        RefreshLicense();
    }

    private void SetLicenseStatus(string text, string brushKey)
    {
        LicenseStatusText.Text = text;
        // Binding the brush by resource key keeps the text colour in step when the theme
        // dictionary is switched.
        LicenseStatusText.SetResourceReference(Control.ForegroundProperty, brushKey);
    }

    private void AddLicenseFact(string label, string value)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        // The fixed 170-pixel label column lines these rows up with the paths and about sections,
        // which use the same width.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var labelText = new TextBlock { Text = label, FontSize = 12 };
        labelText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");

        var valueText = new TextBlock { Text = value, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        valueText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        // The value goes in the star column and wraps, so long storage descriptions flow onto more
        // lines instead of being cut off.
        Grid.SetColumn(valueText, 1);

        row.Children.Add(labelText);
        row.Children.Add(valueText);
        LicenseFacts.Children.Add(row);
    }

    private void CopyHwid_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard.SetText can throw when another process holds the clipboard, so any failure is
        // caught and the user is told to copy by hand.
        try { Clipboard.SetText(HwidBox.Text); SetActivateResult("Computer ID copied.", "TextSecondaryBrush"); }
        catch { SetActivateResult("Copy failed — select the ID above and copy it manually.", "DangerBrush"); }
    }

    private void ActivateBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // A whitespace-only key keeps the button disabled; the key is trimmed again before it is
        // sent.
        ActivateButton.IsEnabled = !string.IsNullOrWhiteSpace(ActivateBox.Text);
        // Typing clears the previous result, so an old error does not stay next to a new key.
        ActivateResult.Text = "";
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        ActivateButton.IsEnabled = false;
        SetActivateResult("Validating…", "TextSecondaryBrush");
        // Held across the whole round-trip, not just this click handler — otherwise it lifts the
        // moment we `await`, while the request is still in flight.
        using var _ = BusyCursor.Show();
        await ActivateAsync();
    }

    private async Task ActivateAsync()
    {
        // Yield first so the handler returns right away, keeping BusyCursor up for the rest of it.
        await Task.Yield();

        var key = ActivateBox.Text.Trim();
        LicenseStatus status;
        // Any exception from activation is shown as a save failure and the button is enabled again
        // so the user can retry.
        try { status = await LicenseValidator.TryActivateAsync(key); }
        catch (Exception ex)
        {
            SetActivateResult($"Could not save: {ex.Message}", "DangerBrush");
            ActivateButton.IsEnabled = true;
            return;
        }

        if (status != LicenseStatus.Valid)
        {
            SetActivateResult(ActivationWindow.ErrorMessage(status), "DangerBrush");
            // Both failure paths re-enable the button but keep the typed key so it can be
            // corrected.
            ActivateButton.IsEnabled = true;
            return;
        }

        SetActivateResult("Activated.", "SuccessBrush");
        // Clearing the box raises TextChanged, which leaves the activate button disabled because
        // the text is now empty.
        ActivateBox.Clear();
        // Rebuilds the status and fact rows so the newly stored token is shown at once.
        RefreshLicense();
    }

    private void SetActivateResult(string message, string brushKey)
    {
        ActivateResult.Text = message;
        ActivateResult.SetResourceReference(Control.ForegroundProperty, brushKey);
    }

    /// <summary>
    /// The computer ID is escaped so characters such as '+' or '/' cannot break the query string.
    /// </summary>
    private void GetLicense_Click(object sender, RoutedEventArgs e) =>
        OpenExternal("https://licensing.example/pricing.php?hwid=" + Uri.EscapeDataString(HwidBox.Text));

    private void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        // The prompt names the kind of device the license is stored on, using the portable flag.
        if (!Prompt.Confirm($"Remove the stored license from this {(HardwareFingerprint.IsPortable ? "USB stick" : "PC")}?\n\n" +
                            "You will need to activate again the next time you start NorraTia.", "Deactivate")) return;
        LicenseStore.Clear();
        // After the store is cleared, the refresh takes the no-token branch and shows the
        // not-activated status.
        RefreshLicense();
        Prompt.Info($"License removed.\n\n{LicenseStore.DescribeStorage()}", "Deactivated");
    }

    // ---- Where this lives on disk -------------------------------------------

    private void BuildPaths()
    {
        // Every folder below is built from DataDirectory, so moving that directory moves all of
        // them; the license and API key rows use the stores' own descriptions instead.
        var data = Settings.DataDirectory;
        AddPath("Settings and logs", data);
        AddPath("Registry backups", Path.Combine(data, "backups"));
        AddPath("Driver backups", Path.Combine(data, "driver-backups"));
        AddPath("Maintenance logs", Path.Combine(data, "maintenance"));
        AddPath("License", LicenseStore.DescribeStorage());
        AddPath("VirusTotal API key", VirusTotalKeyStore.DescribeStorage());
    }

    private void AddPath(string label, string value)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 7) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var labelText = new TextBlock { Text = label, FontSize = 12 };
        labelText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");

        var valueText = new TextBlock { Text = value, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        valueText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        // The monospaced font makes long paths easier to read and copy; this and the 7-pixel
        // margin are what set these rows apart from the license and about rows.
        valueText.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
        Grid.SetColumn(valueText, 1);

        row.Children.Add(labelText);
        row.Children.Add(valueText);
        PathsHost.Children.Add(row);
    }

    // ---- About -------------------------------------------------------------

    private void BuildAbout()
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = $"NorraTia {(version is null ? "1.0.0" : version.ToString(3))}";
        RuntimeText.Text = $".NET {Environment.Version.ToString(3)} · WPF";

        AddFact("Windows", OsInfo.FullVersionString);
        AddFact("Machine", Environment.MachineName);
        AddFact("Signed in as", Environment.UserName);
        // Shows whether the process runs with administrator rights, from App.IsElevated.
        AddFact("Running as", App.IsElevated ? "Administrator" : "Standard user (limited)");
        AddFact("Install type", PortableMode.DriveDescription);
        CopyrightText.Text = "Copyright © 2026 Alribex Technology. All rights reserved. “NorraTia” is a trademark of Alribex Technology.";
    }

    /// <summary>Reopen the legal agreement from the About panel.</summary>
    private void ViewEula_Click(object sender, RoutedEventArgs e) =>
        new EulaWindow(reviewOnly: true) { Owner = Window.GetWindow(this) }.ShowDialog();

    private void AddFact(string label, string value)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var labelText = new TextBlock { Text = label, FontSize = 12 };
        labelText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");

        var valueText = new TextBlock { Text = value, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        valueText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        Grid.SetColumn(valueText, 1);

        row.Children.Add(labelText);
        row.Children.Add(valueText);
        // These rows go into AboutFacts; the layout otherwise matches AddLicenseFact.
        AboutFacts.Children.Add(row);
    }

    private void OpenData_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Make sure the folder exists before opening it.
            Directory.CreateDirectory(Settings.DataDirectory);
            // CreateDirectory does nothing when the folder already exists, and any exception from
            // it or from opening the folder is shown in an error prompt.
            OpenExternal(Settings.DataDirectory);
        }
        catch (Exception ex)
        {
            Prompt.Error($"Could not open the data folder: {ex.Message}", "NorraTia");
        }
    }
}
