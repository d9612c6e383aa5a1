using System;
using System.IO;
using System.Windows;
using NorraTia.App.Infrastructure;

namespace NorraTia.App.Dialogs
{
    /// <summary>
    /// The license agreement, rendered from Markdown. Accepting records the
    /// acceptance; declining just closes the window.
    /// </summary>
    public partial class EulaWindow : Window
    {
        private readonly bool _reviewOnly;

        /// <summary>True once the agreement has been accepted.</summary>
        public bool Accepted { get; private set; }

        public EulaWindow() : this(false)
        {
        }

        /// <param name="reviewOnly">Re-reading an agreement the user has
        /// already accepted: read-only, nothing to decline.</param>
        public EulaWindow(bool reviewOnly)
        {
            InitializeComponent();
            SourceInitialized += (_, __) =>
                WindowBackdrop.UpdateFrameTheme(this, ThemeManager.IsDark);
            _reviewOnly = reviewOnly;

            // The agreement is real Markdown — this window renders it properly
            // instead of falling back to WPF's plain-text TextBlock. Built here
            // so the FlowDocument's resource lookups resolve through the
            // window's merged dictionaries (see MarkdownFlow).
            var doc = MarkdownFlow.Build(Eula.Text);
            doc.SetResourceReference(System.Windows.Documents.FlowDocument.FontFamilyProperty, "UiFont");
            doc.SetResourceReference(System.Windows.Documents.FlowDocument.ForegroundProperty, "TextPrimaryBrush");
            // The font size is copied once, not bound. Later changes to the viewer's size do not
            // reach the document.
            doc.FontSize = DocViewer.FontSize;
            DocViewer.Document = doc;

            FootnoteText.Text = $"Revision: {Eula.Version}. The current agreement is always at product-site.example/eula.php.";

            // In review mode there is no Accept button, so Accepted always stays false.
            if (reviewOnly)
            {
                SubtitleText.Text = "You accepted this agreement on this machine. It is reproduced here in full.";
                DeclineButton.Content = "Close";
                DeclineButton.ToolTip = "Close this window and go back to NorraTia.";
                AcceptButton.Visibility = Visibility.Collapsed;
            }

            // Focus the main button so the window can be answered from the
            // keyboard alone.
            Loaded += (_, __) => (reviewOnly ? DeclineButton : AcceptButton).Focus();
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            // Eula.Accept saves through Settings.Save, which swallows write errors. The acceptance
            // may then hold only for this run.
            Eula.Accept();
            Accepted = true;
            Close();
        }

        private void Decline_Click(object sender, RoutedEventArgs e)
        {
            // No record is written and nothing changes on disk.
            Close();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var path = Prompt.SaveFile("Save the license agreement",
                                       "Text file (*.txt)|*.txt|Markdown (*.md)|*.md",
                                       "NorraTia-License-Agreement.txt");
            // An empty or null path means the picker was cancelled.
            if (string.IsNullOrEmpty(path))
                return;
            try
            {
                // Eula.Text uses bare \n. It is converted to the platform newline so editors that
                // expect CRLF break the lines.
                File.WriteAllText(path, Eula.Text.Replace("\n", Environment.NewLine));
            }
            catch (Exception ex)
            {
                Prompt.Error("Could not save the agreement: " + ex.Message, "NorraTia");
            }
        }

    }
}
