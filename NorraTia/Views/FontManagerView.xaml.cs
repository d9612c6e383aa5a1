/*
 * Lists the fonts registered on the machine, previews a chosen font or an outside font file, and
 * drives install, uninstall and dead-entry cleanup through FontService. Reload reads every font in
 * a background run and wraps each one in a Row held in _all. ApplyFilter then narrows _all by the
 * scope combo and the search text into the list's ItemsSource. A selection change feeds
 * SetPreview, which stores the font in _preview, records whether it came from outside the list,
 * and builds the title, metadata and sample lines. Each install or removal asks for confirmation,
 * runs FontService work through RunAsync, logs the result counts, then calls Reload so the list
 * matches the registry again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using NorraTia.App.Controls;
using NorraTia.App.Infrastructure;
using NorraTia.Services;

namespace NorraTia.App.Views
{
    /// <summary>
    /// Sees what fonts Windows has, checks their files and removes the ones
    /// nobody needs — with the registry backed up first.
    /// </summary>
    public partial class FontManagerView : SectionView
    {
        /// <summary>
        /// Used whenever the sample box is empty or whitespace; RenderPreview draws it at the
        /// chosen base size and again at every Ladder size.
        /// </summary>
        private const string DefaultSample = "The quick brown fox jumps over the lazy dog";

        // Sizes worth showing for every weight, so "how does this weight look at 12px" is one glance.
        private static readonly double[] Ladder = { 10, 12, 14, 18, 24, 36 };

        /// <summary>
        /// Every font from the last successful read, unfiltered; ApplyFilter, IsInstalled, the
        /// orphan button and Orphans_Click all read it, and only Reload replaces it.
        /// </summary>
        private List<Row> _all = new List<Row>();
        /// <summary>
        /// The font in the preview pane, or null when the pane is cleared; CurrentFile and
        /// RefreshPreviewLines depend on it.
        /// </summary>
        private FontInfo _preview;
        // True when _preview came from outside the installed-fonts list.
        // View file lets anything WPF can load be inspected or installed; a
        // font that did not come from the machine is never offered for
        // removal.
        private bool _previewIsExternal;

        public FontManagerView()
        {
            InitializeComponent();
        }

        protected override void OnFirstShown()
        {
            // The font list is read the first time the section is shown, not at construction.
            Reload();
        }

        protected override void OnBusyChanged(bool busy)
        {
            // Busy disables everything, and the buttons with extra conditions recheck them here,
            // so the end of a run restores the right state.
            RefreshButton.IsEnabled = !busy;
            InstallButton.IsEnabled = !busy;
            InstallScopeBox.IsEnabled = !busy;
            ViewFileButton.IsEnabled = !busy;
            UninstallButton.IsEnabled = !busy && FontList.SelectedItems.Count > 0;
            // Stays disabled until _all holds at least one orphaned font.
            OrphansButton.IsEnabled = !busy && _all.Any(r => r.Font.IsOrphaned);
            FolderButton.IsEnabled = !busy && CurrentFile() != null;
            InstallPreviewButton.IsEnabled = !busy;
        }

        // ---- Reading ----

        private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();

        /// <summary>
        /// fonts is assigned inside the RunAsync delegate, so a null after the await means the work
        /// never assigned it, and the current list and summary are left as they are.
        /// </summary>
        private async void Reload()
        {
            List<FontInfo> fonts = null;

            await RunAsync("Reading installed fonts", token => fonts = FontService.GetAll());

            if (fonts == null) return;

            // Rows are rebuilt from scratch, which also drops each Row's cached preview family.
            _all = fonts.Select(f => new Row { Font = f }).ToList();
            ApplyFilter();

            int orphans = fonts.Count(f => f.IsOrphaned);
            // "added" means neither supplied with Windows nor orphaned, the same test the "Added"
            // filter uses in ScopeMatches.
            int added = fonts.Count(f => !f.IsWindowsSupplied && !f.IsOrphaned);

            // _all is replaced only after the await, so the orphan button is rechecked here
            // against the new list.
            OrphansButton.IsEnabled = !IsBusy && orphans > 0;

            SummaryText.Text = Format.Count(fonts.Count, "font")
                               + " · " + added + " added · "
                               + (orphans == 0 ? "no dead entries" : Format.Count(orphans, "dead entry", "dead entries"));

            Log.WriteHeading("Installed fonts");
            Log.Write(Format.Count(fonts.Count, "font") + " registered — "
                      + fonts.Count(f => f.Scope == FontScope.System) + " for all users, "
                      + fonts.Count(f => f.Scope == FontScope.User) + " for this user.");
            Log.Write(added + " were added to this PC; the rest came with Windows.");

            if (orphans > 0)
            {
                Log.Warn(Format.Count(orphans, "entry", "entries") + " point at a file that no longer exists:");
                // At most 20 orphans are listed one by one; with 23 the log shows 20 entries, then
                // "…and 3 more".
                foreach (FontInfo f in fonts.Where(f => f.IsOrphaned).Take(20))
                    Log.Warn("  " + f.RegistryName + " → " + f.FilePath);
                if (orphans > 20)
                    Log.Muted("  …and " + (orphans - 20) + " more.");
                Log.Write("\"Remove dead entries\" clears them; Windows tries to load each one at sign-in.");
            }
        }

        private void Filter_Changed(object sender, SelectionChangedEventArgs e) => ApplyFilter();

        private void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The null check guards against the handler running before the named placeholder
            // element has been assigned.
            if (SearchPlaceholder != null)
                SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;

            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // Filter handlers can fire while the XAML is still loading, before FontList exists.
            if (FontList == null) return;

            string q = SearchBox.Text;
            // No selection, or a non-ComboBoxItem selection, falls back to "All"; ScopeMatches
            // treats "All" and any unknown tag as no restriction.
            string scope = TagOf(ScopeBox) ?? "All";

            var shown = _all.Where(r => ScopeMatches(r.Font, scope) && TextMatches(r.Font, q)).ToList();
            FontList.ItemsSource = shown;

            // An empty result clears the preview, and the status message is only shown when the
            // read found fonts at all.
            if (shown.Count == 0)
            {
                SetPreview(null, false);
                if (_all.Count > 0) SetStatus("No fonts match that filter.");
                return;
            }

            // If no row is selected after the ItemsSource swap, the first row is chosen, which
            // raises FontList_SelectionChanged and fills the preview.
            if (FontList.SelectedItem == null)
                FontList.SelectedIndex = 0;
        }

        private static bool ScopeMatches(FontInfo font, string scope)
        {
            // Tags are compared exactly and case-sensitively; anything else falls through to true.
            switch (scope)
            {
                case "Machine": return font.Scope == FontScope.System;
                case "User": return font.Scope == FontScope.User;
                // An orphaned entry never counts as added, even when it was not supplied with
                // Windows.
                case "Added": return !font.IsWindowsSupplied && !font.IsOrphaned;
                case "Orphans": return font.IsOrphaned;
            }
            return true;
        }

        private static bool TextMatches(FontInfo font, string query)
        {
            // A blank query matches every font. Otherwise the match is a case-insensitive
            // substring test over four fields, with null fields treated as empty; "bold" matches a
            // font whose StyleName is "Bold Italic".
            if (string.IsNullOrWhiteSpace(query)) return true;

            StringComparison c = StringComparison.OrdinalIgnoreCase;
            return (font.FamilyName ?? "").IndexOf(query, c) >= 0
                   || (font.StyleName ?? "").IndexOf(query, c) >= 0
                   || (font.FileName ?? "").IndexOf(query, c) >= 0
                   || (font.Foundry ?? "").IndexOf(query, c) >= 0;
        }

        private static string TagOf(Selector box)
        {
            // Returns null when the box is null, nothing is selected, or the selection is not a
            // ComboBoxItem. A ComboBoxItem without a Tag gives an empty string, not null, because
            // Convert.ToString turns a null object into an empty string.
            var item = box == null ? null : box.SelectedItem as ComboBoxItem;
            return item == null ? null : Convert.ToString(item.Tag);
        }

        private List<FontInfo> SelectedFonts()
            => FontList.SelectedItems.Cast<Row>().Select(r => r.Font).ToList();

        private string CurrentFile()
            => _preview != null && _preview.FileExists ? _preview.FilePath : null;

        // ---- Preview ----

        private void FontList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var row = FontList.SelectedItem as Row;
            // A font picked from the list is never external.
            SetPreview(row == null ? null : row.Font, false);

            // Rechecked on every selection change, because OnBusyChanged only runs when the busy
            // state flips.
            UninstallButton.IsEnabled = !IsBusy && FontList.SelectedItems.Count > 0;
            FolderButton.IsEnabled = !IsBusy && CurrentFile() != null;
        }

        /// <summary>
        /// Fills the preview pane from a parsed description.
        /// </summary>
        /// <param name="font">The font being previewed, or null to clear the pane.</param>
        /// <param name="external">
        /// True when the description did not come from the installed-fonts list.
        /// External descriptions are previewable and installable but never
        /// removable.
        /// </param>
        private void SetPreview(FontInfo font, bool external)
        {
            // Both fields are set before the null check, so clearing the pane also resets the
            // external flag.
            _preview = font;
            _previewIsExternal = external;

            if (font == null)
            {
                // ClearValue lets the title return to its inherited font instead of keeping the
                // last previewed family.
                PreviewTitle.ClearValue(TextBlock.FontFamilyProperty);
                PreviewTitle.Text = "Preview";
                PreviewSubtitle.Text = "Select a font on the left to see it here.";
                PreviewMeta.Text = "";
                InstallPreviewButton.Visibility = Visibility.Collapsed;
                PreviewLines.Children.Clear();
                return;
            }

            Typeface typeface = TypefaceFor(font);

            PreviewTitle.Text = font.FamilyName;
            PreviewTitle.FontFamily = typeface.FontFamily;

            var bits = new List<string>();
            if (!string.IsNullOrEmpty(font.StyleName)) bits.Add(font.StyleName);
            bits.Add(font.Format);
            if (font.FaceCount > 1) bits.Add(font.FaceCount + " faces");
            // Scope text is left out for external files, which are not installed from this list.
            if (!external) bits.Add("installed for " + font.ScopeText.ToLowerInvariant());
            if (font.IsProtected) bits.Add("needed by Windows");

            PreviewSubtitle.Text = string.Join(" · ", bits);

            PreviewMeta.Text = BuildMeta(font, external);

            // The install button shows only for an external file with no installed font of the
            // same family and style.
            InstallPreviewButton.Visibility = external && !IsInstalled(font)
                ? Visibility.Visible
                : Visibility.Collapsed;

            RenderPreview(typeface, font);
        }

        private string BuildMeta(FontInfo font, bool external)
        {
            var lines = new List<string>();

            if (font.FileExists)
                lines.Add(font.FilePath + "  (" + Format.Bytes(font.FileSize) + ")");
            else
                lines.Add("Missing: " + font.FilePath);

            if (!string.IsNullOrEmpty(font.Version)) lines.Add("Version " + font.Version);
            if (!string.IsNullOrEmpty(font.Foundry)) lines.Add(font.Foundry);
            if (!string.IsNullOrEmpty(font.Copyright)) lines.Add(Format.Truncate(font.Copyright, 180));

            // Only an external file can collide with an installed name; a listed font would always
            // match itself.
            if (external && IsInstalled(font))
                lines.Add("A font with this name is already installed.");

            return string.Join(Environment.NewLine, lines);
        }

        private bool IsInstalled(FontInfo font)
            => _all.Any(r => string.Equals(r.Font.FamilyName, font.FamilyName, StringComparison.OrdinalIgnoreCase)
                             && string.Equals(r.Font.StyleName ?? "", font.StyleName ?? "", StringComparison.OrdinalIgnoreCase));

        private static Typeface TypefaceFor(FontInfo font)
        {
            // Find the face itself, so "Bold Italic" previews as bold italic and
            // not as the family's default weight.
            if (font != null && font.FileExists)
            {
                try
                {
                    var faces = Fonts.GetTypefaces(font.FilePath);
                    if (faces != null && faces.Count > 0)
                        return faces.FirstOrDefault(f => FaceMatches(f, font.StyleName)) ?? faces.First();
                }
                catch
                {
                    // Not a font WPF can read; fall back to the family name.
                }
            }

            try
            {
                // A null font reaches here too and gets Segoe UI; a family name the FontFamily
                // constructor rejects falls to the catch.
                return new Typeface(new FontFamily(font == null ? "Segoe UI" : font.FamilyName),
                    FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            }
            catch
            {
                return new Typeface("Segoe UI");
            }
        }

        private static bool FaceMatches(Typeface face, string style)
        {
            if (string.IsNullOrEmpty(style)) return false;
            try
            {
                // Checks the face name in every language the face provides, so a style written in
                // any of them matches.
                return face.FaceNames.Values.Any(n => string.Equals(n, style, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }

        private void Sample_Changed(object sender, TextChangedEventArgs e) => RefreshPreviewLines();

        private void Size_Changed(object sender, SelectionChangedEventArgs e) => RefreshPreviewLines();

        private void RefreshPreviewLines()
        {
            // Handlers can fire before PreviewLines exists, and with no preview there is nothing
            // to draw. The typeface is looked up from the file again on every sample or size
            // change.
            if (PreviewLines == null || _preview == null) return;
            RenderPreview(TypefaceFor(_preview), _preview);
        }

        private void RenderPreview(Typeface typeface, FontInfo font)
        {
            PreviewLines.Children.Clear();

            // For a missing file only a caption is shown, since there is no file to take faces
            // from.
            if (!font.FileExists)
            {
                AddCaption("The file this entry points at is gone, so there is nothing to draw.");
                return;
            }

            string sample = SampleBox.Text;
            if (string.IsNullOrWhiteSpace(sample)) sample = DefaultSample;

            double baseSize = 40;
            // TryParse overwrites baseSize with 0 when it fails, including for a null tag, so the
            // 40 set above is lost; the check below restores it. A tag of "abc" gives 0, then 40;
            // "6" gives 6, then 40; "72" stays 72.
            double.TryParse(TagOf(SizeBox), out baseSize);
            if (baseSize < 8) baseSize = 40;

            // The base-size line has no caption; each Ladder size follows with a caption such as
            // "10 pt".
            AddSample(sample, baseSize, typeface, null);

            foreach (double size in Ladder)
                AddSample(sample, size, typeface, size.ToString("0") + " pt");

            AddSample("ABCDEFGHIJKLMNOPQRSTUVWXYZ", 16, typeface, "Uppercase");
            AddSample("abcdefghijklmnopqrstuvwxyz", 16, typeface, "Lowercase");
            AddSample("0123456789  !?&@#$%^*()[]{}/\\", 16, typeface, "Digits and symbols");
        }

        private void AddSample(string text, double size, Typeface typeface, string caption)
        {
            if (caption != null) AddCaption(caption);

            // An uncaptioned line gets a 4-unit top margin; a captioned one gets none, since its
            // caption sits right above it.
            var t = new TextBlock
            {
                Text = text,
                FontSize = size,
                FontFamily = typeface.FontFamily,
                FontStyle = typeface.Style,
                FontWeight = typeface.Weight,
                FontStretch = typeface.Stretch,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, caption == null ? 4 : 0, 0, 12)
            };
            // A resource reference, not a fixed brush, so the text follows later changes to
            // TextPrimaryBrush.
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");

            PreviewLines.Children.Add(t);
        }

        private void AddCaption(string text)
        {
            var t = new TextBlock
            {
                Text = text,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 2)
            };
            // Captions use the dimmer tertiary brush to set them apart from the samples.
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");

            PreviewLines.Children.Add(t);
        }

        // ---- Viewing and installing ----

        private void ViewFile_Click(object sender, RoutedEventArgs e)
        {
            string path = Prompt.PickFile("Choose a font file to look at", FontService.InstallableFilter);
            // A null path means the picker was cancelled.
            if (path == null) return;

            FontInfo font = FontService.Inspect(path);

            // Inspect's result is rejected if it has no family name or no file on disk.
            if (string.IsNullOrWhiteSpace(font.FamilyName) || !font.FileExists)
            {
                Prompt.Error("That file could not be read as a font.", "Font viewer");
                return;
            }

            // The list selection is cleared first because that raises SelectionChanged, which
            // clears the pane; done in the other order, it would wipe the external preview just
            // set.
            FontList.UnselectAll();
            SetPreview(font, true);
            // Set directly because the file was shown to exist above and this preview is not a
            // list selection.
            FolderButton.IsEnabled = !IsBusy;

            Log.WriteHeading(font.DisplayName);
            Log.Write(font.Format + " · " + Format.Bytes(font.FileSize) + " · " + path);
            if (!string.IsNullOrEmpty(font.Version)) Log.Muted("Version " + font.Version);
            if (!string.IsNullOrEmpty(font.Copyright)) Log.Muted(font.Copyright);
            if (IsInstalled(font)) Log.Warn("A font with this name is already installed.");
        }

        private void Install_Click(object sender, RoutedEventArgs e)
        {
            string[] files = Prompt.PickFiles("Choose fonts to install", FontService.InstallableFilter, true);
            if (files == null || files.Length == 0) return;

            InstallFiles(files);
        }

        private void InstallPreview_Click(object sender, RoutedEventArgs e)
        {
            // Only an external preview installs from here; a listed font is already installed.
            if (_preview == null || !_previewIsExternal) return;
            InstallFiles(new[] { _preview.FilePath });
        }

        private async void InstallFiles(string[] paths)
        {
            // Any tag other than "User", including none, installs for all users.
            FontScope scope = TagOf(InstallScopeBox) == "User" ? FontScope.User : FontScope.System;
            string who = scope == FontScope.System ? "everyone who uses this PC" : "your account only";

            if (!Prompt.Confirm(
                    "Install " + Format.Count(paths.Length, "font") + " for " + who + "?\n\n" +
                    "The files are copied into " + FontService.FolderFor(scope) + " and registered with Windows. " +
                    "The Fonts registry key is exported to a backup first.",
                    "Install fonts"))
                return;

            Log.WriteHeading("Installing fonts");

            FontService.InstallResult result = null;

            await RunAsync("Installing fonts", _ => result = FontService.Install(paths, scope, Log.Sink));

            // A null result means the Install call never assigned it, so nothing is logged and the
            // list is not reloaded.
            if (result == null) return;

            if (result.Installed > 0) Log.Success(Format.Count(result.Installed, "font") + " installed.");
            if (result.AlreadyPresent > 0) Log.Muted(result.AlreadyPresent + " were already installed.");
            if (result.Failed > 0) Log.Error(Format.Count(result.Failed, "font") + " could not be installed.");

            Reload();
        }

        private async void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            var selected = SelectedFonts();
            if (selected.Count == 0) return;

            // Protected fonts are split off here and never passed to FontService.Uninstall.
            var protectedOnes = selected.Where(f => f.IsProtected).ToList();
            var removable = selected.Where(f => !f.IsProtected).ToList();

            // When every selected font is protected, the user is told why and nothing runs.
            if (removable.Count == 0)
            {
                Prompt.Info(
                    (selected.Count == 1 ? "That font is" : "Those fonts are") +
                    " part of the Windows interface. Removing " +
                    (selected.Count == 1 ? "it" : "them") +
                    " would leave dialogs, menus and icons drawn in a substitute face, so NorraTia will not do it.",
                    "Kept by NorraTia");
                return;
            }

            var message = new StringBuilder();
            message.AppendLine("Uninstall " + Format.Count(removable.Count, "font") + "?");
            message.AppendLine();
            // Up to 8 names are listed; with 11 removable fonts the message shows 8, then "…and 3
            // more".
            foreach (FontInfo font in removable.Take(8))
                message.AppendLine("  " + font.DisplayName);
            if (removable.Count > 8)
                message.AppendLine("  …and " + (removable.Count - 8) + " more");
            message.AppendLine();

            // Windows-supplied fonts can still be removed if not protected, so the message warns
            // about them separately.
            int windowsSupplied = removable.Count(f => f.IsWindowsSupplied);
            if (windowsSupplied > 0)
                message.AppendLine(windowsSupplied + " of these came with Windows — " +
                                   "documents and apps that ask for them will fall back to another face.");
            if (protectedOnes.Count > 0)
                message.AppendLine(protectedOnes.Count + " selected " +
                                   (protectedOnes.Count == 1 ? "font is" : "fonts are") +
                                   " needed by Windows itself and will be skipped.");
            message.AppendLine();
            message.Append("The registry entry is removed and the font file is deleted. " +
                           "This cannot be undone — the Fonts registry key is exported first, but the files are not backed up. " +
                           "Reinstalling means finding the font again.");

            // Unlike install and orphan cleanup, this uses the destructive confirmation, since
            // font files are deleted.
            if (!Prompt.ConfirmDestructive(message.ToString(), "This cannot be undone"))
                return;

            Log.WriteHeading("Uninstalling fonts");

            FontService.UninstallResult result = null;

            await RunAsync("Uninstalling fonts", _ => result = FontService.Uninstall(removable, Log.Sink));

            if (result == null) return;

            ReportUninstall(result);
            Reload();
        }

        private async void Orphans_Click(object sender, RoutedEventArgs e)
        {
            // Taken from _all as of the last Reload, not from the filtered list, so every known
            // orphan is included.
            var orphans = _all.Where(r => r.Font.IsOrphaned).Select(r => r.Font).ToList();
            if (orphans.Count == 0)
            {
                Prompt.Info("There are no font entries pointing at missing files.", "Fonts");
                return;
            }

            if (!Prompt.Confirm(
                    "Remove " + Format.Count(orphans.Count, "font entry", "font entries") + " whose file no longer exists?\n\n" +
                    "Nothing is deleted — the files are already gone. This clears the registry entries " +
                    "Windows fails to load at every sign-in. The key is exported to a backup first.",
                    "Remove dead entries"))
                return;

            Log.WriteHeading("Removing dead font entries");

            FontService.UninstallResult result = null;

            // Reported through the same UninstallResult shape as uninstall, so ReportUninstall
            // serves both.
            await RunAsync("Removing dead font entries", _ => result = FontService.RemoveOrphans(orphans, Log.Sink));

            if (result == null) return;

            ReportUninstall(result);
            Reload();
        }

        /// <summary>
        /// Each count is logged only when non-zero; PendingRestart counts files that are deleted on
        /// the next restart instead of now.
        /// </summary>
        private void ReportUninstall(FontService.UninstallResult result)
        {
            if (result.Removed > 0) Log.Success(Format.Count(result.Removed, "font") + " removed.");
            if (result.PendingRestart > 0)
                Log.Warn(Format.Count(result.PendingRestart, "font file") + " was in use and will be deleted on the next restart.");
            if (result.Failed > 0) Log.Error(Format.Count(result.Failed, "font") + " could not be removed.");
            // The backup folder is logged only when the service reported one.
            if (!string.IsNullOrEmpty(result.BackupFolder))
                Log.Muted("Registry backup: " + result.BackupFolder);
        }

        private void Folder_Click(object sender, RoutedEventArgs e)
        {
            string file = CurrentFile();
            if (file == null) return;

            try
            {
                // explorer.exe with /select opens the containing folder with the file highlighted;
                // the path is quoted so spaces survive.
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "/select,\"" + file + "\"", UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Prompt.Error("Could not open the folder: " + ex.Message, "NorraTia");
            }
        }

        /// <summary>Shape used by the font list, so the brush and name do not need a converter each.</summary>
        private sealed class Row
        {
            /// <summary>
            /// Public field read by every display property below; a Row is always built with it
            /// set.
            /// </summary>
            public FontInfo Font;

            /// <summary>
            /// Cached family for the Preview property, built on first read.
            /// </summary>
            private FontFamily _preview;

            public string Name => Font.FamilyName;
            /// <summary>
            /// A font with no style name is shown as "Regular".
            /// </summary>
            public string Style => !string.IsNullOrEmpty(Font.StyleName) ? Font.StyleName : "Regular";
            public string Format => Font.Format;
            public string Scope => Font.ScopeText;
            public string Status => Font.Status;

            /// <summary>
            /// Fully qualified because Row's own Format property hides the Format class inside Row.
            /// </summary>
            public string SizeText => Font.FileExists ? NorraTia.App.Infrastructure.Format.Bytes(Font.FileSize) : "--";

            /// <summary>
            /// The family name, rendered in itself, so the list shows what each
            /// row looks like.
            /// </summary>
            public FontFamily Preview
            {
                get
                {
                    // Built once and reused; a family name the constructor rejects gets the system
                    // message font instead.
                    if (_preview == null)
                        try
                        {
                            _preview = new FontFamily(Font.FamilyName);
                        }
                        catch
                        {
                            _preview = SystemFonts.MessageFontFamily;
                        }

                    return _preview;
                }
            }

            public Brush StatusBrush
            {
                get
                {
                    // Orphaned takes priority over protected, and anything else gets the tertiary
                    // text brush.
                    string key = Font.IsOrphaned ? "DangerBrush" : Font.IsProtected ? "WarningBrush" : "TextTertiaryBrush";
                    Application app = Application.Current;
                    Brush brush = app == null ? null : app.TryFindResource(key) as Brush;
                    // Gray is used when there is no current Application or the resource is not
                    // found.
                    return brush ?? Brushes.Gray;
                }
            }
        }
    }
}
