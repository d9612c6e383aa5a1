using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace NorraTia.App.Infrastructure
{
    /// <summary>
    /// Sets the window's DWM attributes: the immersive dark-mode flag, rounded
    /// corners and the Mica system backdrop.
    ///
    /// Mica needs Windows 11+. On older builds only the dark-mode flag is set
    /// and the call reports that the backdrop was not applied.
    /// </summary>
    public static class WindowBackdrop
    {
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;

        private const int DWMSBT_MAINWINDOW = 2; // Mica
        private const int DWMWCP_ROUND = 2;

        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>True on the builds the backdrop attribute exists on
        /// (Windows 11, build 22000 and later).</summary>
        public static bool IsSupported
        {
            get
            {
                var v = Environment.OSVersion.Version;
                // Windows 11 still reports major version 10, so only the build number tells it
                // apart: 10.0.19045 gives false, 10.0.22000 gives true.
                return v.Major > 10 || (v.Major == 10 && v.Build >= 22000);
            }
        }

        /// <summary>
        /// Applies the dark-mode attribute and, where supported, rounded
        /// corners and the Mica backdrop. Returns false when the window has no
        /// handle yet, the system has no backdrop support, or DWM refuses it.
        /// </summary>
        public static bool TryApply(Window window, bool dark)
        {
            // Any exception, including from the native call, ends as false.
            try
            {
                var hwnd = new WindowInteropHelper(window).Handle;
                // The handle stays zero until the window's HWND exists, so calling this too early
                // does nothing.
                if (hwnd == IntPtr.Zero)
                    return false;

                // DWM reads a 4-byte BOOL, hence an int passed by ref with sizeof(int) rather than
                // a bool.
                var flag = dark ? 1 : 0;
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE,
                                      ref flag, sizeof(int));

                // The dark-mode flag is set before this check so builds without backdrop support
                // still get a matching caption.
                if (!IsSupported)
                    return false;

                int corner = DWMWCP_ROUND;
                DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE,
                                      ref corner, sizeof(int));

                int backdrop = DWMSBT_MAINWINDOW;
                // A nonzero HRESULT means DWM refused the backdrop; the dark-mode and corner
                // attributes already set stay in place.
                if (DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE,
                                          ref backdrop, sizeof(int)) != 0)
                    return false;

                // The backdrop paints the whole client area; clear the
                // HwndSource's default black composition background so it
                // shows through.
                var source = HwndSource.FromHwnd(hwnd);
                // FromHwnd gives null when no HwndSource owns the handle.
                if (source == null || source.CompositionTarget == null)
                    return false;

                source.CompositionTarget.BackgroundColor = Colors.Transparent;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Swap the immersive-dark-mode flag when the theme changes,
        /// so the DWM-drawn caption matches the active theme.</summary>
        public static void UpdateFrameTheme(Window window, bool dark)
        {
            try
            {
                var hwnd = new WindowInteropHelper(window).Handle;
                if (hwnd == IntPtr.Zero)
                    return;
                var flag = dark ? 1 : 0;
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE,
                                      ref flag, sizeof(int));
            }
            catch
            {
                // Cosmetic only — the window is already there, don't upset it.
            }
        }
    }
}
