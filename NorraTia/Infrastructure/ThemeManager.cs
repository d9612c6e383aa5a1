/*
 * Resolves a theme choice to dark or light, swaps the colour dictionary held at index 0 of the
 * application's merged dictionaries, persists the choice and raises ThemeChanged. Windows read
 * IsDark when setting their DWM frame, so it is updated before the event fires.
 */
using System;
using Microsoft.Win32;
using System.Windows;

namespace NorraTia.App.Infrastructure
{
    public static class ThemeManager
    {
        private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

        public static AppTheme Current { get; private set; } = AppTheme.System;

        /// <summary>True when the current theme resolves to dark.</summary>
        public static bool IsDark { get; private set; } = true;

        public static event EventHandler? ThemeChanged;

        /// <summary>Applies a theme by swapping the colour dictionary.</summary>
        public static void Apply(AppTheme theme)
        {
            Current = theme;
            // System defers to the registry: AppsUseLightTheme 1 gives Light.xaml, 0 gives
            // Dark.xaml.
            bool dark = theme == AppTheme.Dark ||
                        (theme == AppTheme.System && SystemPrefersDark());

            var uri = new Uri(dark ? "Themes/Dark.xaml" : "Themes/Light.xaml",
                              UriKind.Relative);
            var dict = new ResourceDictionary { Source = uri };

            // The theme dictionary is always merged first in App.xaml.
            var merged = Application.Current.Resources.MergedDictionaries;
            // Replacing the slot leaves the other merged dictionaries in place, and
            // DynamicResource and SetResourceReference lookups re-resolve against the new colours.
            if (merged.Count == 0)
                merged.Add(dict);
            else
                merged[0] = dict;

            IsDark = dark;
            Settings.Instance.Theme = theme.ToString();
            Settings.Instance.Save();
            ThemeChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>System → Light → Dark → System.</summary>
        public static AppTheme Next() => Current switch
        {
            AppTheme.System => AppTheme.Light,
            AppTheme.Light  => AppTheme.Dark,
            _               => AppTheme.System,
        };

        /// <summary>Reads the Windows “apps use light theme” setting.</summary>
        public static bool SystemPrefersDark()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
                // Only a DWORD value counts; a missing key, another value type or any exception
                // falls through to dark.
                if (key?.GetValue("AppsUseLightTheme") is int light)
                    return light == 0;
            }
            catch { }
            return true;
        }
    }
}
