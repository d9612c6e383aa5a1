/*
 * Builds a page of four network-sharing switches, a table of the folders this PC shares and a list
 * of connected sessions. The constructor creates the switch rows in code through AddToggle. Reload
 * runs every probe inside RunAsync, then copies the results into the switches while _loading is
 * set so their Click handlers ignore those changes, and rebuilds the share table and session list.
 * Each Click handler asks for confirmation before switching something off, puts the switch back if
 * the answer is no, and otherwise calls SharingService; disabling SMBv1 and stopping a share both
 * reload afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using NorraTia.App.Infrastructure;
using NorraTia.Services;

namespace NorraTia.App.Views;

/// <summary>
/// Shows what this PC shares and lets the person switch the pieces of Windows network sharing off.
/// </summary>
/// <remarks>
/// The toggles are drawn from live probes rather than remembered settings. Nothing here scans the network: it
/// is a read of what this machine is willing to offer, plus the way to withdraw that offer.
/// </remarks>
public partial class NetworkSharingView : SectionView
{
    /// <summary>
    /// Assigned once in the constructor; the null! only satisfies nullable analysis until then.
    /// </summary>
    private ToggleButton _discovery = null!;
    private ToggleButton _fileSharing = null!;
    private ToggleButton _passwordProtected = null!;
    private ToggleButton _smb1 = null!;

    /// <summary>Guards the toggles while their saved state is copied in, so that does not write it straight back out.</summary>
    private bool _loading;

    public NetworkSharingView()
    {
        InitializeComponent();

        // The order of these calls is the top-to-bottom order of the rows, and only the final call
        // passes last: true, so no divider trails the list.
        _discovery = AddToggle("Network discovery", "Lets this PC see other computers on the network, and be seen by them.", Discovery_Click);
        _fileSharing = AddToggle("File and printer sharing", "Allows other computers to open the folders and printers you share.", FileSharing_Click);
        _passwordProtected = AddToggle("Password-protected sharing", "Requires an account on this PC before anyone can reach a shared folder. Leave this on.", PasswordProtected_Click);
        _smb1 = AddToggle("SMBv1 (obsolete)", "The protocol WannaCry spread over. Only turn it on for very old NAS boxes and printers.", Smb1_Click, last: true);
    }

    protected override void OnFirstShown() => Reload();

    /// <summary>Bulk actions share the worker's busy latch through this.</summary>
    protected override void OnBusyChanged(bool busy) => RefreshButton.IsEnabled = !busy;

    /// <summary>Adds one toggle row into the section card, followed by a divider unless it is the last row.</summary>
    private ToggleButton AddToggle(string title, string description, RoutedEventHandler onClick, bool last = false)
    {
        // FindResource throws if the style is missing, while the SetResourceReference calls below
        // resolve lazily and follow later resource changes.
        var toggle = new ToggleButton
        {
            Style = (Style)FindResource("ToggleSwitch"),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        toggle.Click += onClick;

        // The Grid below has no columns, so text and switch overlap in one cell; the 60-pixel
        // right margin keeps the text clear of the right-aligned switch.
        var text = new StackPanel { Margin = new Thickness(0, 0, 60, 0) };
        var titleText = new TextBlock { Text = title };
        titleText.SetResourceReference(TextBlock.StyleProperty, "CardTitleText");
        titleText.FontSize = 13;
        var descriptionText = new TextBlock { Text = description };
        descriptionText.SetResourceReference(TextBlock.StyleProperty, "CardSubtitleText");
        text.Children.Add(titleText);
        text.Children.Add(descriptionText);

        var row = new Grid();
        row.Children.Add(text);
        row.Children.Add(toggle);
        ToggleHost.Children.Add(row);

        if (!last)
        {
            var divider = new Border { Margin = new Thickness(0, 12, 0, 12) };
            divider.SetResourceReference(FrameworkElement.StyleProperty, "HDivider");
            ToggleHost.Children.Add(divider);
        }

        return toggle;
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();

    private async void Reload()
    {
        // These locals are written inside the background lambda and read afterwards;
        // passwordProtected starts true, unlike the others.
        List<ShareInfo>? shares = null;
        List<string>? sessions = null;
        var discovery = false;
        var fileSharing = false;
        var passwordProtected = true;
        var smb1 = false;

        await RunAsync("Reading sharing settings", _ =>
        {
            discovery = SharingService.IsDiscoveryOn();
            fileSharing = SharingService.IsFileSharingOn();
            passwordProtected = SharingService.IsPasswordProtectedSharingOn();
            smb1 = SharingService.IsSmb1Enabled();
            shares = SharingService.GetShares();
            sessions = SharingService.GetConnectedSessions();
        });

        // shares is still null unless GetShares ran and returned a list; in that case nothing on
        // the page changes, so the switches keep their previous state instead of showing the
        // defaults above.
        if (shares == null) return;

        // The four assignments sit between setting and clearing _loading so every toggle handler
        // returns early while the probed state is copied in.
        _loading = true;
        _discovery.IsChecked = discovery;
        _fileSharing.IsChecked = fileSharing;
        _passwordProtected.IsChecked = passwordProtected;
        _smb1.IsChecked = smb1;
        _loading = false;

        // Each ShareInfo is wrapped in a ShareRow so the table binds to its flattened properties
        // and the Note text.
        ShareList.ItemsSource = shares.Select(s => new ShareRow { Share = s }).ToList();

        SessionHost.Children.Clear();
        // A null or empty session list shows a single placeholder line instead of an empty panel.
        if (sessions == null || sessions.Count == 0)
        {
            var none = new TextBlock { Text = "Nobody is connected to this PC right now." };
            none.SetResourceReference(TextBlock.StyleProperty, "CaptionText");
            SessionHost.Children.Add(none);
        }
        else
        {
            foreach (var session in sessions)
            {
                var line = new TextBlock { Text = session, Margin = new Thickness(0, 0, 0, 4) };
                line.SetResourceReference(TextBlock.StyleProperty, "BodyText");
                SessionHost.Children.Add(line);
            }
        }

        Log.WriteHeading("Sharing");
        Log.Write($"Discovery: {(discovery ? "on" : "off")} · File sharing: {(fileSharing ? "on" : "off")} · Password protected: {(passwordProtected ? "yes" : "no")}");
        // Counts only non-administrative shares; with just the built-in ones the count is 0 and
        // the first message is logged.
        var custom = shares.Count(s => !s.IsAdministrative);
        Log.Write(custom == 0
            ? "No custom shares — only the built-in administrative shares exist."
            : $"{Format.Count(custom, "custom share")} on this PC.");
        if (smb1) Log.Warn("SMBv1 is enabled. Turn it off unless an old device genuinely needs it.");
    }

    private void ShareList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection fails the pattern, so the button is enabled only while a
        // non-administrative row is selected.
        StopSharingButton.IsEnabled = ShareList.SelectedItem is ShareRow row && !row.Share.IsAdministrative;
    }

    /// <summary>One row of the share table. The admin shares cannot be stopped from here.</summary>
    private sealed class ShareRow
    {
        /// <summary>
        /// required forces every ShareRow to be created with an object initializer that sets Share.
        /// </summary>
        public required ShareInfo Share;

        public string Name => Share.Name;

        public string Kind => Share.Kind;

        public string Path => Share.Path;

        /// <summary>
        /// Administrative shares show a fixed note in place of their own description.
        /// </summary>
        public string Note => Share.IsAdministrative ? "Built into Windows" : Share.Description;
    }

    #region Toggles

    private void Discovery_Click(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // IsChecked is a nullable bool; comparing with true treats null as off.
        var on = _discovery.IsChecked == true;
        Log.WriteHeading(on ? "Turning network discovery on" : "Turning network discovery off");
        SharingService.SetDiscovery(on, Log.Sink);
    }

    private void FileSharing_Click(object sender, RoutedEventArgs e)
    {
        if (_loading) return;

        var on = _fileSharing.IsChecked == true;
        if (!on && !Prompt.Confirm(
                "Turn file and printer sharing off?\n\nOther computers will no longer be able to open the folders or printers this PC shares.",
                "File and printer sharing"))
        {
            // The click has already unchecked the switch, so declining the prompt checks it again
            // to match the unchanged setting.
            _fileSharing.IsChecked = true;
            return;
        }

        Log.WriteHeading(on ? "Turning file sharing on" : "Turning file sharing off");
        SharingService.SetFileSharing(on, Log.Sink);
    }

    private void PasswordProtected_Click(object sender, RoutedEventArgs e)
    {
        if (_loading) return;

        var on = _passwordProtected.IsChecked == true;
        if (!on && !Prompt.ConfirmDestructive(
                "Turn password-protected sharing off?\n\nAnyone on the same network will be able to reach your shared folders without signing in.",
                "Password-protected sharing"))
        {
            // Same revert as for file sharing, but behind the destructive-style confirmation.
            _passwordProtected.IsChecked = true;
            return;
        }

        Log.WriteHeading("Changing password-protected sharing");
        SharingService.SetPasswordProtectedSharing(on, Log.Sink);
    }

    private async void Smb1_Click(object sender, RoutedEventArgs e)
    {
        if (_loading) return;

        // Turning it back on is deliberately not offered here: re-enabling it is a Windows Features job.
        if (_smb1.IsChecked == true)
        {
            Prompt.Info(
                "NorraTia does not turn SMBv1 back on.\n\nIf an old device really needs it, enable \"SMB 1.0/CIFS Client\" in Windows Features — and take it back off afterwards.",
                "NorraTia");
            // The click has just checked the switch; it is unchecked again because nothing was
            // enabled.
            _smb1.IsChecked = false;
            return;
        }

        if (!Prompt.Confirm(
                "Turn SMBv1 off?\n\nVery old NAS boxes and network printers may stop working. Everything from the last decade uses SMBv2 or later.",
                "Disable SMBv1"))
        {
            // Declining leaves SMBv1 enabled, so the switch goes back on.
            _smb1.IsChecked = true;
            return;
        }

        Log.WriteHeading("Disabling SMBv1");
        // DisableSmb1 runs inside RunAsync, unlike the other setters; Reload afterwards re-probes
        // so the switch shows the actual result.
        await RunAsync("Disabling SMBv1", _ => SharingService.DisableSmb1(Log.Sink));
        Reload();
    }

    private void StopSharing_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the check behind the button's enabled state, so an administrative share is never
        // removed from here.
        if (ShareList.SelectedItem is not ShareRow row || row.Share.IsAdministrative) return;

        if (!Prompt.Confirm(
                $"Stop sharing \"{row.Name}\"?\n\nThe folder stays exactly where it is; other computers just lose access to it.",
                "Stop sharing"))
        {
            return;
        }

        Log.WriteHeading("Removing the share " + row.Name);
        SharingService.RemoveShare(row.Name, Log.Sink);
        // Reloading re-reads the shares so the removed one drops out of the table and the
        // custom-share count in the log updates.
        Reload();
    }

    #endregion
}
