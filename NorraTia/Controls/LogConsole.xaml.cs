/*
 * Displays a scrolling, colour-coded text log that any thread can write to. Write splits the text
 * into lines and colours them by level from theme resources. It appends them to a bound collection
 * capped at MaxLines and scrolls to the end unless the user has scrolled away from the bottom.
 * Calls made from other threads are posted to the UI dispatcher. Buttons copy, clear or save the
 * collected text.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using NorraTia.App.Infrastructure;

namespace NorraTia.App.Controls
{
    /// <summary>
    /// Each level picks a brush in BrushFor; Normal uses the console foreground.
    /// </summary>
    public enum LogLevel { Normal, Muted, Success, Warning, Error, Heading }

    public sealed class LogLine
    {
        public string Text { get; set; }
        public System.Windows.Media.Brush Brush { get; set; }
    }

    public partial class LogConsole
    {
        /// <summary>
        /// Beyond this many lines, the oldest are dropped.
        /// </summary>
        private const int MaxLines = 5000;
        private readonly ObservableCollection<LogLine> _lines = new ObservableCollection<LogLine>();
        /// <summary>
        /// OnScrollChanged clears this when the user leaves the bottom, and Clear turns it back on.
        /// </summary>
        private bool _autoScroll = true;

        public LogConsole()
        {
            InitializeComponent();
            Lines.ItemsSource = _lines;
            Scroller.ScrollChanged += OnScrollChanged;
        }

        public string Header { get { return HeaderText.Text; } set { HeaderText.Text = value; } }

        public void Write(string text) { Write(text, LogLevel.Normal); }

        public void Write(string text, LogLevel level)
        {
            // Off the UI thread, the call is queued with BeginInvoke and returns before the text
            // appears.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke((Action)(() => Write(text, level))); return; }

            // CRLF is normalised to LF before splitting so no stray carriage returns remain; null
            // text writes one empty line.
            var pieces = (text ?? "").Replace("\r\n", "\n").Split('\n');
            foreach (var p in pieces) _lines.Add(new LogLine { Text = p, Brush = BrushFor(level) });
            while (_lines.Count > MaxLines) _lines.RemoveAt(0);
            if (_autoScroll) Scroller.ScrollToEnd();
        }

        public void WriteHeading(string text)
        {
            // A blank separator line is added only when the log already has content.
            if (_lines.Count > 0) Write("");
            Write(text, LogLevel.Heading);
            // The underline matches the heading length but has at least 8 dashes: "Disk" gets 8,
            // and a 20-character heading gets 20.
            Write(new string('-', Math.Max(8, text.Length)), LogLevel.Muted);
        }

        public void Success(string text) { Write(text, LogLevel.Success); }
        public void Warn(string text) { Write(text, LogLevel.Warning); }
        public void Error(string text) { Write(text, LogLevel.Error); }
        public void Muted(string text) { Write(text, LogLevel.Muted); }

        public void Clear()
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke((Action)Clear); return; }
            _lines.Clear();
            _autoScroll = true;
        }

        public string GetText()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var l in _lines) sb.AppendLine(l.Text);
            return sb.ToString();
        }

        /// <summary>A delegate string->void that appends to this console (safe from any thread).</summary>
        public Action<string> Sink { get { return s => Write(s); } }

        private System.Windows.Media.Brush BrushFor(LogLevel level)
        {
            string key;
            switch (level)
            {
                case LogLevel.Success: key = "SuccessBrush"; break;
                case LogLevel.Warning: key = "WarningBrush"; break;
                case LogLevel.Error: key = "DangerBrush"; break;
                case LogLevel.Heading: key = "AccentBrush"; break;
                case LogLevel.Muted: key = "TextTertiaryBrush"; break;
                default: key = "ConsoleForegroundBrush"; break;
            }
            // TryFindResource searches this control's resource scope up to the application; a
            // missing key falls back to Gainsboro.
            return (TryFindResource(key) as Brush) ?? System.Windows.Media.Brushes.Gainsboro;
        }

        private void OnScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
        {
            // A zero extent change means the content did not grow, so the scroll came from the
            // user; auto-scroll stays on only within 2 pixels of the bottom.
            if (e.ExtentHeightChange == 0)
            {
                // user scrolled
                _autoScroll = Scroller.VerticalOffset >= Scroller.ScrollableHeight - 2;
            }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard failures are swallowed, so the copy button never raises an error.
            try { Clipboard.SetText(GetText()); } catch { }
        }

        private void Clear_Click(object sender, RoutedEventArgs e) { Clear(); }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The default file name carries a local timestamp; a null result means no path was
            // chosen, and nothing is written.
            var dlg = Prompt.SaveFile("Save output", "Text file (*.txt)|*.txt|All files (*.*)|*.*", "norratia-log-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            if (dlg == null) return;
            try { File.WriteAllText(dlg, GetText()); }
            catch (Exception ex) { Prompt.Error("Could not save the log: " + ex.Message, "NorraTia"); }
        }
    }
}
