/*
 * Runs the health score calculation, turns its results into colour-coded checklist rows and a
 * score ring, and can export those results as an HTML report. Recalculate runs on first show and
 * on Refresh, and it stores _score and _rows. UpdateRing reads _score whenever the calculation
 * finishes or the view resizes. Export_Click and BuildReport read _rows, so nothing can be
 * exported until one calculation has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using NorraTia.App.Infrastructure;

namespace NorraTia.App.Views;

public partial class HealthView : SectionView
{
    // Presentation row for the checklist — the calculator's tuple list is
    // flattened here, along with the brush/glyph for colour-coding.
    sealed class CheckRow
    {
        public string Check { get; set; } = "";
        public string Detail { get; set; } = "";
        public int Earned { get; set; }
        public int MaxPoints { get; set; }
        public string PointsText => Earned + " / " + MaxPoints;

        /// <summary>
        /// A zero maximum gives 0 rather than dividing by zero; for example, 3 of 4 points gives
        /// 75, which picks the warning glyph and brush.
        /// </summary>
        public double Percent => MaxPoints == 0 ? 0 : Earned * 100.0 / MaxPoints;
        public string Glyph => Percent >= 100 ? "\uE930"   // CheckMark
            : (Percent > 0 ? "\uE7BA" : "\uEA39");          // Warning / Cancel
        /// <summary>
        /// When the resource lookup fails or there is no current Application, the brush falls back
        /// to gray.
        /// </summary>
        public System.Windows.Media.Brush Brush => Application.Current?.TryFindResource(
            Percent >= 100 ? "SuccessBrush" : (Percent > 0 ? "WarningBrush" : "DangerBrush"))
            as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
    }

    /// <summary>
    /// _score and _rows are shared state: UpdateRing reads the score, and the export path reads the
    /// rows.
    /// </summary>
    int _score;
    List<CheckRow> _rows = new();

    public HealthView()
    {
        InitializeComponent();
        // The ring's dash lengths depend on its rendered size, so any resize has to recompute
        // them.
        SizeChanged += (_, _) => UpdateRing();
    }

    protected override void OnFirstShown() => Recalculate();

    protected override void OnBusyChanged(bool busy)
    {
        RefreshButton.IsEnabled = !busy;
        ExportButton.IsEnabled = !busy;
    }

    void Refresh_Click(object sender, RoutedEventArgs e) => Recalculate();

    async void Recalculate()
    {
        // The old texts are saved so they can be put back if the calculation produces nothing.
        string previousScore = ScoreText.Text, previousRating = RatingText.Text;
        ScoreText.Text = "…";
        RatingText.Text = "Checking…";

        int score = 0;
        List<(string Check, int Max, int Earned, string Detail)>? checks = null;
        // The tuple is assigned inside the work delegate, so checks stays null unless Calculate
        // returned.
        await RunAsync("Calculating the health score", _ =>
        {
            (score, checks) = HealthScoreCalculator.Calculate();
        });
        // On that path, _score, _rows and the list keep their previous contents.
        if (checks is null) { ScoreText.Text = previousScore; RatingText.Text = previousRating; return; } // failed — keep the previous result

        _score = score;
        _rows = checks.Select(c => new CheckRow
        {
            Check = c.Check,
            Detail = c.Detail,
            Earned = c.Earned,
            MaxPoints = c.Max,
        }).ToList();
        CheckList.ItemsSource = _rows;

        ScoreText.Text = score.ToString();
        // Scores of 80 or more count as healthy, 50 to 79 need attention, and anything lower is
        // critical; the brush and the rating use the same cut-offs.
        string brush = score >= 80 ? "SuccessBrush" : (score >= 50 ? "WarningBrush" : "DangerBrush");
        string rating = score >= 80 ? "Healthy" : (score >= 50 ? "Needs attention" : "Critical");
        RatingText.Text = rating;
        RatingText.SetResourceReference(TextBlock.ForegroundProperty, brush);
        ScoreText.SetResourceReference(TextBlock.ForegroundProperty, brush);
        ScoreRing.SetResourceReference(Shape.StrokeProperty, brush);

        // Any check short of full points counts here, including ones that were partly earned.
        int failed = _rows.Count(r => r.Earned < r.MaxPoints);
        RatingDetail.Text = failed == 0 ? "All ten checks passed."
            : failed + " of " + _rows.Count + " checks lost points — see the list below.";

        UpdateRing();
    }

    // Sets the ring's dash pattern so the stroked part covers the score's
    // share of the circumference.
    void UpdateRing()
    {
        // The stroke thickness is taken off because the stroke is drawn centred on the shape's
        // edge. For example, a 110×120 ring with a stroke of 10 gives a diameter of 100.
        double diameter = ScoreRing.ActualWidth > 0
            ? Math.Min(ScoreRing.ActualWidth, ScoreRing.ActualHeight) - ScoreRing.StrokeThickness
            : 0;
        // Before layout the width is 0, so the method exits and the SizeChanged handler retries
        // later.
        if (diameter <= 0) return;

        double circle = Math.PI * 2 * (diameter / 2);
        // The score is clamped to 0–100. With a diameter of 100 (circumference ≈314.16) and a
        // score of 75, progress is ≈235.62, which gives dashes of 23.56 and 7.85 at a stroke of
        // 10. The gap is floored at 0.0001 so a full score still yields a valid pattern.
        double progress = circle * Math.Max(0, Math.Min(100, _score)) / 100.0;

        // Dash lengths are in stroke-thickness units: the filled part, then the rest as a gap.
        ScoreRing.StrokeDashArray = new DoubleCollection
        {
            progress / ScoreRing.StrokeThickness,
            Math.Max(0.0001, (circle - progress) / ScoreRing.StrokeThickness),
        };
    }

    void Export_Click(object sender, RoutedEventArgs e)
    {
        // _rows is empty until a calculation has succeeded.
        if (_rows.Count == 0) { Prompt.Info("Run a check first, then export the result."); return; }

        string? path = Prompt.SaveHtmlReport(
            "norratia-health-" + DateTime.Now.ToString("yyyyMMdd") + ".html");
        // A null path ends the export without writing anything.
        if (path is null) return;

        try
        {
            System.IO.File.WriteAllText(path, BuildReport());
            SetStatus("Health report saved to " + path);
            if (Prompt.Confirm("Report saved.\n\nOpen it now?", "Health report"))
                OpenExternal(path);
        }
        catch (Exception ex)
        {
            // Write failures are reported to the user instead of propagating out of the click
            // handler.
            Prompt.Error("Could not save the report: " + ex.Message);
        }
    }

    string BuildReport()
    {
        var body = new StringBuilder();
        foreach (var row in _rows)
        {
            // These thresholds match those of Glyph and Brush, and the CSS passed to Wrap colours
            // the points cell according to this class.
            string klass = row.Percent >= 100 ? "ok" : (row.Percent > 0 ? "warn" : "bad");
            body.Append("<tr class=\"" + klass + "\"><td>" + HtmlReport.Escape(row.Check) + "</td><td>"
                + row.Earned + " / " + row.MaxPoints + "</td><td>" + HtmlReport.Escape(row.Detail) + "</td></tr>");
        }

        string content =
            "<p class=\"score\">" + _score + "<span>/100</span></p>" +
            "<table><thead><tr><th>Check</th><th>Points</th><th>Detail</th></tr></thead><tbody>" + body + "</tbody></table>";

        return HtmlReport.Wrap("NorraTia health report", content,
            ".score{font-size:56px;font-weight:600;margin:0 0 8px}" +
            ".score span{font-size:20px;color:#6b7280;font-weight:400}" +
            "tr.ok td:nth-child(2){color:#15803d;font-weight:600}" +
            "tr.warn td:nth-child(2){color:#b45309;font-weight:600}" +
            "tr.bad td:nth-child(2){color:#b91c1c;font-weight:600}");
    }
}
