using System.Windows;
using System.Windows.Controls;

namespace NorraTia.App.Controls;

/// <summary>An icon, a title and a line of explanation that reads as one clickable area – the unit of
/// the dashboard's shortcuts and of the tile panels in the tool views.</summary>
public partial class ActionTile : UserControl
{
    public ActionTile()
    {
        InitializeComponent();
    }

    public event RoutedEventHandler? Click;

    public string Title { get => TitleText.Text; set => TitleText.Text = value; }
    /// <summary>
    /// Null is stored as empty text. An empty description collapses its line, so the tile shows no
    /// blank row under the title.
    /// </summary>
    public string Description { get => DescriptionText.Text; set { DescriptionText.Text = value ?? ""; DescriptionText.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible; } }
    public string Icon { get => IconText.Text; set => IconText.Text = value; }
    /// <summary>
    /// This hides UIElement.IsEnabled and disables only Root. Code that sets IsEnabled through a
    /// UIElement or Control reference reaches the base property instead.
    /// </summary>
    public new bool IsEnabled { get => Root.IsEnabled; set => Root.IsEnabled = value; }

    public static ActionTile Create(string icon, string title, string description, System.Action? onClick)
    {
        var tile = new ActionTile { Icon = icon, Title = title, Description = description };
        // With a null onClick the tile is built without a handler.
        if (onClick != null) tile.Click += (s, e) => onClick();
        return tile;
    }

    private void Root_Click(object sender, RoutedEventArgs e) => Click?.Invoke(this, e);
}
