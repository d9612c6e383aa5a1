/*
 * Asks whether the app should start in Wizard or Full mode and exposes the answer as Choice. Full
 * is preset, so closing the window without picking still leaves a valid value.
 */
using System.Windows;
using NorraTia.App.Infrastructure;

namespace NorraTia.App.Dialogs;

public partial class StartupModeWindow : Window
{
    public StartupMode Choice { get; private set; }

    public StartupModeWindow()
    {
        InitializeComponent();
        SourceInitialized += (s, e) => WindowBackdrop.UpdateFrameTheme(this, ThemeManager.IsDark);
        Choice = StartupMode.Full;
        Loaded += (s, e) => WizardChoice.Focus();
    }

    private void Wizard_Click(object sender, RoutedEventArgs e) => Pick(StartupMode.Wizard);
    private void Full_Click(object sender, RoutedEventArgs e) => Pick(StartupMode.Full);

    private void Pick(StartupMode mode)
    {
        Choice = mode;
        // The choice is written to Settings and saved only when Remember is ticked, and otherwise
        // it is not persisted.
        if (RememberCheck.IsChecked == true)
        {
            Settings.Instance.StartupMode = mode;
            Settings.Instance.Save();
        }
        DialogResult = true;
    }
}
