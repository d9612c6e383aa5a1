/*
 * Presents the licence activation dialog: it shows this machine's hardware ID and what the licence
 * is bound to, explains the status that led here, and closes in one of three ways. Activate passes
 * the trimmed code to LicenseValidator.TryActivateAsync and closes with DialogResult true only on
 * Valid. Skip records the trial start once and also closes with true. Quit closes with false. Text
 * colours are resource references, so a later ThemeManager dictionary swap recolours them.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using NorraTia.App.Infrastructure;

namespace NorraTia.App.Dialogs
{
    public partial class ActivationWindow : Window
    {
        /// <summary>
        /// Both Skip and a successful activation close with DialogResult true, so callers read this
        /// to tell them apart.
        /// </summary>
        public bool Skipped { get; private set; }

        /// <summary>
        /// Defaults to NoLicense, which gets the welcome message in the secondary colour rather
        /// than the danger colour.
        /// </summary>
        public ActivationWindow() : this(LicenseStatus.NoLicense)
        {
        }

        public ActivationWindow(LicenseStatus status)
        {
            InitializeComponent();
            HwidBox.Text = HardwareFingerprint.GetHardwareId();
            BindingText.Text = HardwareFingerprint.DriveDescription + " — " +
                               BindingExplanation();
            StatusText.Text = StatusMessage(status);
            // A resource reference rather than a fixed brush, so the colour follows a later theme
            // swap; only NoLicense is shown as neutral, every other status as danger.
            StatusText.SetResourceReference(TextBlock.ForegroundProperty,
                status == LicenseStatus.NoLicense
                    ? "TextSecondaryBrush"
                    : "DangerBrush");

            // Keep the DWM dark-mode flag in step with the active theme.
            SourceInitialized += (_, __) =>
                WindowBackdrop.UpdateFrameTheme(this, ThemeManager.IsDark);

            SetUpSkip();
        }

        /// <summary>
        /// Offers the skip-for-now exit while the unactivated trial lasts and
        /// hides it once the trial is spent.
        /// </summary>
        private void SetUpSkip()
        {
            var left = LicenseValidator.UnactivatedDaysRemaining();
            // Null counts as skippable and shows the full-trial caption; zero or negative hides
            // the button. For example, 1 gives "1 day left…" and 2 gives "2 days left…".
            var canSkip = !left.HasValue || left.Value > 0;

            SkipButton.Visibility = canSkip ? Visibility.Visible : Visibility.Collapsed;
            if (!canSkip)
                SkipCaptionText.Text = "Your 3-day trial period has ended.";
            else if (left == null)
                SkipCaptionText.Text = "Or try NorraTia without activating for 3 days.";
            else
                SkipCaptionText.Text = $"{left.Value} day{(left.Value == 1 ? "" : "s")} left to try NorraTia " +
                                       "without activating.";
        }

        private static string BindingExplanation()
        {
            // Picks the wording by whether the fingerprint comes from a portable drive; the
            // constructor puts the drive description in front of it.
            return HardwareFingerprint.IsPortable
                ? "your license is tied to this USB stick and works on any PC you plug it into"
                : "your license is tied to this PC's motherboard and survives a Windows reinstall";
        }

        /// <summary>
        /// Tampered and Malformed share one message; Valid and any unlisted status fall to the
        /// generic text.
        /// </summary>
        private static string StatusMessage(LicenseStatus status) => status switch
        {
            LicenseStatus.NoLicense        => "Welcome to NorraTia. Please activate to continue.",
            LicenseStatus.Expired          => "Your license has expired. Please renew to continue.",
            LicenseStatus.HardwareMismatch => "This license was issued for different hardware. " +
                                              "Please request a new license for this device.",
            LicenseStatus.Tampered or LicenseStatus.Malformed => "The stored license is invalid. Please re-activate.",
            LicenseStatus.Deactivated      => "Your license has been deactivated on the server. " +
                                              "Please re-activate or open a ticket at https://support.vendor.example/",
            LicenseStatus.NeedsServerCheck => "NorraTia checks your license with our server every " +
                                              "3 days, and hasn't been " +
                                              "able to reach it for that long. Connect to the internet to carry on, " +
                                              "or enter a license code below.",
            _ => "Activation required.",
        };

        private void KeyBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only non-blank text can be submitted, and any earlier result is cleared so a stale
            // error doesn't sit beside new input.
            ActivateButton.IsEnabled = !string.IsNullOrWhiteSpace(KeyBox.Text);
            ResultText.Text = "";
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(HwidBox.Text);
                CopyStatus.Text = "Copied.";
            }
            catch
            {
                // Any clipboard exception falls back to a hint to copy by hand.
                CopyStatus.Text = "Copy failed — select the ID above and copy it manually.";
            }
        }

        private void Website_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Escaped so the ID is a valid query value; UseShellExecute lets the shell open
                // the address in the default browser, and launch failures are ignored.
                var hwid = Uri.EscapeDataString(HwidBox.Text);
                Process.Start(new ProcessStartInfo
                {
                    FileName = $"https://product-site.example/pricing.php?hwid={hwid}",
                    UseShellExecute = true,
                });
            }
            catch { }
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            // Disabled before the await so a second click cannot start another attempt; it is
            // re-enabled only on failure.
            ActivateButton.IsEnabled = false;
            SetResult("Validating…", "TextSecondaryBrush");

            // The busy pointer is disposed only after ActivateAsync finishes, including the close
            // on success.
            using (BusyCursor.Show())
            {
                await ActivateAsync();
            }
        }

        /// <summary>
        /// The body of a click that has already shown its wait pointer. The
        /// first await yields straight back to the caller, so the pointer
        /// changes the moment the button does — not when the verdict comes
        /// back.
        /// </summary>
        private async System.Threading.Tasks.Task ActivateAsync()
        {
            await System.Threading.Tasks.Task.Yield();

            var code = KeyBox.Text.Trim();
            LicenseStatus result;
            try
            {
                // Any exception here, such as a failed save, is shown with its message, and the
                // button is re-enabled for a retry.
                result = await LicenseValidator.TryActivateAsync(code);
            }
            catch (Exception ex)
            {
                SetResult("Could not save license: " + ex.Message, "DangerBrush");
                ActivateButton.IsEnabled = true;
                return;
            }
            // Non-valid statuses are worded through ErrorMessage, which phrases them as the
            // outcome of this attempt rather than as the startup status.
            if (result != LicenseStatus.Valid)
            {
                SetResult(ErrorMessage(result), "DangerBrush");
                ActivateButton.IsEnabled = true;
                return;
            }

            DialogResult = true;
            Close();
        }

        private void Quit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Skip_Click(object sender, RoutedEventArgs e)
        {
            // Record the start of the trial only once, so skipping again
            // never restarts it.
            if (LicenseStore.ReadUnactivatedSince() == null)
                LicenseStore.WriteUnactivatedSince(DateTime.UtcNow);
            // Marks this close as a skip; the trial start stays at the first skip.
            Skipped = true;
            DialogResult = true;
            Close();
        }

        private void SetResult(string message, string brushKey)
        {
            ResultText.Text = message;
            ResultText.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        }

        /// <summary>
        /// Internal and static so other code can word an activation status the same way; unlike
        /// StatusMessage, it tells Tampered and Malformed apart.
        /// </summary>
        internal static string ErrorMessage(LicenseStatus status) => status switch
        {
            LicenseStatus.Malformed        => "License code is malformed. Please copy the entire code.",
            LicenseStatus.Tampered         => "License code signature is invalid.",
            LicenseStatus.HardwareMismatch => "This license was issued for different hardware.",
            LicenseStatus.Expired          => "This license has expired.",
            LicenseStatus.NoLicense        => "Please paste a license code.",
            LicenseStatus.Deactivated      => "License has been deactivated on the server.",
            LicenseStatus.NeedsServerCheck => "Server unreachable; cannot verify license.",
            _ => "License code is not valid.",
        };
    }
}
