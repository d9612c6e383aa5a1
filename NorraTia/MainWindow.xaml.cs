using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using NorraTia.App.Infrastructure;
using NorraTia.App.Navigation;

namespace NorraTia.App;

/// <summary>The navigation list, the screen it opens and the status bar.</summary>
public partial class MainWindow : Window
{
    public static MainWindow? Instance { get; private set; }

    /// <summary>
    /// Case-insensitive, like NavCatalog.Find, so ids differing only in case share one cached view.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _views = new(StringComparer.OrdinalIgnoreCase);

    public MainWindow()
    {
        InitializeComponent();
        // Points at the most recently constructed main window.
        Instance = this;
        NavList.ItemsSource = NavCatalog.All;
        ShowThemeName();

        // Without the system backdrop the translucent background would show black through it.
        SourceInitialized += (s, e) =>
        {
            // When no backdrop is applied, a resource reference is used rather than a fixed brush,
            // so the solid background follows later theme swaps.
            if (!WindowBackdrop.TryApply(this, ThemeManager.IsDark))
                SetResourceReference(BackgroundProperty, "AppBackgroundSolidBrush");
        };
        ThemeManager.ThemeChanged += OnThemeChanged;
        // ThemeChanged is static, so the handler is removed on close; otherwise the event would
        // keep this window alive.
        Closed += (s, e) => ThemeManager.ThemeChanged -= OnThemeChanged;
    }

    public void SetStatus(string message) => StatusText.Text = message;

    /// <summary>Shows the screen with this id; each screen is made once and kept.</summary>
    public void Navigate(string id)
    {
        // An unknown id throws rather than leaving the current screen in place.
        var entry = NavCatalog.Find(id) ?? throw new ArgumentException("No screen is called '" + id + "'.", nameof(id));

        if (!_views.TryGetValue(entry.Id, out var view))
        {
            view = entry.Create();
            _views[entry.Id] = view;
        }

        ContentHost.Child = view;
        TitleText.Text = entry.Title;
        DescriptionText.Text = entry.Description;
        // Setting SelectedItem raises SelectionChanged, which calls Navigate again; the check
        // stops that repeat once the item already matches.
        if (NavList.SelectedItem != entry) NavList.SelectedItem = entry;
    }

    private void NavList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (NavList.SelectedItem is NavEntry entry) Navigate(entry.Id);
    }

    private void Theme_Click(object sender, RoutedEventArgs e) => ThemeManager.Apply(ThemeManager.Next());

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        WindowBackdrop.UpdateFrameTheme(this, ThemeManager.IsDark);
        ShowThemeName();
    }

    private void ShowThemeName() => ThemeButton.Content = "Theme: " + ThemeManager.Current;
}
