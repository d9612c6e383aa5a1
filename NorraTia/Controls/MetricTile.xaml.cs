/*
 * Shows one labelled metric value with a coloured status dot and an optional detail line. Setting
 * State maps the state to a theme brush key and binds both the dot and the value text to it by
 * resource reference. Set and SetPending update the value, state and detail together.
 */
using System.Windows;
using NorraTia.App.Infrastructure;

namespace NorraTia.App.Controls
{
    /// <summary>
    /// Warn and Danger are aliases with the same values as Warning and Bad, so they map to the same
    /// brushes.
    /// </summary>
    public enum MetricState { Neutral, Good, Warning, Bad, Warn = Warning, Danger = Bad }

    public partial class MetricTile
    {
        private MetricState _state = MetricState.Neutral;

        public MetricTile() { InitializeComponent(); }

        public string Label { get { return LabelText.Text; } set { LabelText.Text = value; } }

        public string Value
        {
            get { return ValueText.Text; }
            // Null or empty input displays "--".
            set { ValueText.Text = string.IsNullOrEmpty(value) ? "--" : value; }
        }

        public string Detail
        {
            get { return DetailText.Text; }
            set
            {
                DetailText.Text = value ?? "";
                // The detail line is collapsed when empty, so it takes no space.
                DetailText.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public MetricState State
        {
            get { return _state; }
            set
            {
                _state = value;
                string key;
                switch (value)
                {
                    case MetricState.Good: key = "SuccessBrush"; break;
                    case MetricState.Warning: key = "WarningBrush"; break;
                    case MetricState.Bad: key = "DangerBrush"; break;
                    default: key = "TextTertiaryBrush"; break;
                }
                // A resource reference keeps the fill tied to the key, so it follows later changes
                // to that resource.
                Dot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, key);
                // keep the value colour readable
                ValueText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
                    value == MetricState.Neutral ? "TextPrimaryBrush" : key);
            }
        }

        public void Set(string value, MetricState state, string detail = null)
        {
            Value = value;
            State = state;
            Detail = detail;
        }

        public void SetPending()
        {
            // Shows an ellipsis character with a neutral state and no detail.
            Value = "\u2026";
            State = MetricState.Neutral;
            Detail = null;
        }
    }
}
