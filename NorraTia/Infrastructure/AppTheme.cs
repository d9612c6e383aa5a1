/*
 * Declares the theme choices and the startup-mode options.
 */
namespace NorraTia.App.Infrastructure
{
    public enum AppTheme { System, Light, Dark }

    public enum StartupMode { Ask, Full, Wizard }
}
