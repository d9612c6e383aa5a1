using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NorraTia.App.Dialogs;

namespace NorraTia.App.Infrastructure
{
    /// <summary>
    /// Headless UI smoke capture, driven entirely by environment variables.
    ///
    ///   NORRATIA_SMOKE_PNG     write one window capture and exit (required to enable)
    ///   NORRATIA_SMOKE_SECTION main-window section to navigate to, or
    ///                         activation | startup-mode | eula for a dialog
    ///   NORRATIA_SMOKE_DELAY   ms to wait before capturing, default 1200
    ///   NORRATIA_SMOKE_SIZE    WxH window size, e.g. 1100x660
    ///
    /// The capture renders the window's content element into a PNG after
    /// giving it the opaque AppBackgroundSolidBrush, since the translucent
    /// window background does not render into a bitmap.
    /// </summary>
    public static class SmokeCapture
    {
        public static string? OutputPath
            => Environment.GetEnvironmentVariable("NORRATIA_SMOKE_PNG");

        public static string? Section
            => Environment.GetEnvironmentVariable("NORRATIA_SMOKE_SECTION");

        public static bool Enabled => !string.IsNullOrEmpty(OutputPath);

        /// <summary>
        /// A missing or unparseable value falls back to 1200 ms.
        /// </summary>
        private static int DelayMs =>
            int.TryParse(Environment.GetEnvironmentVariable("NORRATIA_SMOKE_DELAY"),
                         out var v) ? v : 1200;

        /// <summary>
        /// Parses NORRATIA_SMOKE_SIZE as WxH ("x", "X" or "," separator).
        /// Missing, malformed, zero or negative sizes fail the parse.
        /// </summary>
        public static bool TryGetForcedSize(out double width, out double height)
        {
            width = 0;
            height = 0;
            var raw = Environment.GetEnvironmentVariable("NORRATIA_SMOKE_SIZE");
            if (string.IsNullOrEmpty(raw))
                return false;

            // RemoveEmptyEntries lets "1100xx660" still split into two parts. "1100x" yields one
            // part and fails.
            var parts = raw.Split(new[] { 'x', 'X', ',' },
                                  StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                return false;

            return double.TryParse(parts[0].Trim(), out width)
                && double.TryParse(parts[1].Trim(), out height)
                && width > 0
                && height > 0;
        }

        /// <summary>
        /// Shows the startup dialog named by NORRATIA_SMOKE_SECTION, captures it
        /// after the delay and shuts the app down. False when capture is off or
        /// the section does not name a dialog.
        /// </summary>
        public static bool TryCaptureDialog()
        {
            if (!Enabled)
                return false;

            Window window;
            var section = Section;
            // Section names compare case-insensitively. Any other value means this method captures
            // nothing.
            if (string.Equals(section, "activation", StringComparison.OrdinalIgnoreCase))
                window = new ActivationWindow(LicenseStatus.NoLicense);
            else if (string.Equals(section, "startup-mode", StringComparison.OrdinalIgnoreCase))
                window = new StartupModeWindow();
            else if (string.Equals(section, "eula", StringComparison.OrdinalIgnoreCase))
                window = new EulaWindow();
            else
                return false;

            // Show rather than ShowDialog, so the method returns and the timer can tick on the
            // dispatcher.
            window.Show();

            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(DelayMs) };
            timer.Tick += (s, e) =>
            {
                // Stopped first, so the tick runs once even if the capture outlasts the interval.
                timer.Stop();
                try
                {
                    Capture(window, OutputPath!);
                }
                catch (Exception ex)
                {
                    WriteDiagnostic(Section + " capture failed: " + ex);
                }
                // Shutdown happens whether or not the capture worked, so a failed run ends with a
                // log line instead of an open window.
                Application.Current.Shutdown();
            };
            timer.Start();
            return true;
        }

        /// <summary>
        /// Once the main window has loaded, navigates to the requested section,
        /// captures the window after the delay and shuts the app down.
        /// </summary>
        public static void Arm(MainWindow window)
        {
            if (!Enabled)
                return;

            // Navigation waits for Loaded so the window's content exists. A failed navigation is
            // logged, and the capture still runs.
            window.Loaded += (s, e) =>
            {
                var section = Section;
                try
                {
                    if (!string.IsNullOrEmpty(section))
                        window.Navigate(section);
                }
                catch (Exception ex)
                {
                    WriteDiagnostic($"navigate to '{section}' failed: {ex}");
                }

                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(DelayMs) };
                timer.Tick += (s2, e2) =>
                {
                    timer.Stop();
                    try
                    {
                        Capture(window, OutputPath!);
                    }
                    catch (Exception ex)
                    {
                        WriteDiagnostic("capture failed: " + ex);
                    }
                    Application.Current.Shutdown();
                };
                timer.Start();
            };
        }

        /// <summary>Appends a timestamped line to <c>&lt;capture&gt;.log</c> next to the
        /// smoke PNG, for diagnosing builds that exit before writing a capture.</summary>
        public static void WriteDiagnostic(string message)
        {
            // Any failure while logging is swallowed, so diagnostics never block a capture or the
            // shutdown.
            try
            {
                var path = OutputPath;
                if (string.IsNullOrEmpty(path))
                    return;
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                // For example, "out/main.png" logs to "out/main.log".
                File.AppendAllText(Path.ChangeExtension(path, ".log"),
                    $"{System.DateTime.Now:HH:mm:ss.fff}  {message}{Environment.NewLine}");
            }
            catch { }
        }

        private static void Capture(Window window, string path)
        {
            // A root that is not a FrameworkElement throws here. Callers catch the exception and
            // log it.
            var content = (FrameworkElement)window.Content;

            // Give the root an opaque background so the capture doesn't
            // come out with transparent holes.
            if (content is Border border)
            {
                // Only Border and Panel roots get the opaque brush. Any other root renders with
                // its own background.
                border.SetResourceReference(Border.BackgroundProperty, "AppBackgroundSolidBrush");
                border.UpdateLayout();
            }
            if (content is Panel panel)
            {
                panel.SetResourceReference(Panel.BackgroundProperty, "AppBackgroundSolidBrush");
                panel.UpdateLayout();
            }
            // This layout pass brings DesiredSize and ActualWidth up to date before they are
            // compared.
            content.UpdateLayout();

            // With a forced size the capture keeps the window's size, and
            // content that doesn't fit is reported rather than captured.
            bool forced = TryGetForcedSize(out _, out _);
            // The 1-pixel margin absorbs layout rounding.
            if (forced &&
                (content.DesiredSize.Width > content.ActualWidth + 1 ||
                 content.DesiredSize.Height > content.ActualHeight + 1))
            {
                WriteDiagnostic(string.Format(
                    "OVERFLOW: content wants {0:0}x{1:0} in a {2:0}x{3:0} window",
                    content.DesiredSize.Width, content.DesiredSize.Height,
                    content.ActualWidth, content.ActualHeight));
            }

            // Without a forced size the bitmap grows to fit. An actual width of 1100 with a
            // desired width of 1180.4 gives 1181.
            int width = (int)Math.Ceiling(forced
                ? content.ActualWidth
                : Math.Max(content.ActualWidth, content.DesiredSize.Width));
            int height = (int)Math.Ceiling(forced
                ? content.ActualHeight
                : Math.Max(content.ActualHeight, content.DesiredSize.Height));
            // A window not yet laid out measures 0. The exception is caught and logged by the
            // callers.
            if (width <= 0 || height <= 0)
                throw new InvalidOperationException("window has no size");

            // At 96 dpi one pixel equals one device-independent unit, whatever the display
            // scaling.
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(content);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));

            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // File.Create overwrites an earlier capture at the same path.
            using (var stream = File.Create(path))
            {
                encoder.Save(stream);
            }
        }
    }
}
