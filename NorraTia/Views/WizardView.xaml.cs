/*
 * Runs a chosen subset of five maintenance jobs (junk files, browser data, registry, security
 * audit, health score) one after another and reports the totals. The constructor builds one card
 * row per job and records it as a Stage. Start_Click takes the ticked stages, asks for
 * confirmation and resets their rows. Inside RunAsync it then calls the matching Run* method for
 * each stage in order, pushing glyph, progress and freed-space updates through OnUi. Each Run*
 * method writes its short summary into the stage's Outcome only when it returns normally, and the
 * code after the run reads those Outcomes to fill the result tiles and the verdict. The health
 * stage also stores a score, which UpdateRing draws as an arc and redraws on every resize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Threading;
using NorraTia.App.Controls;
using NorraTia.App.Infrastructure;
using NorraTia.Services;

namespace NorraTia.App.Views
{
    /// <summary>
    ///     One-Click Tune-up: runs the friendly sections back to back and scores the result.
    /// </summary>
    public partial class WizardView : SectionView
    {
        #region State

        /// <summary>
        /// Visual states of a stage row; Pending has no case of its own in SetStageState and falls
        /// to the default branch.
        /// </summary>
        private enum StageState { Pending, Running, Done, Skipped, Failed }

        /// <summary>
        /// Per-job bookkeeping tying a job id to the controls of its row, plus the outcome of the
        /// current run.
        /// </summary>
        private sealed class Stage
        {
            /// <summary>
            /// Key matched by the switches in Start_Click and BuildConfirmation, and looked up by
            /// Find.
            /// </summary>
            public string Id;
            public string Title;
            public CheckBox Include;
            public TextBlock Glyph;
            public TextBlock Result;
            /// <summary>
            /// Short summary written by the stage's Run* method just before it returns; Start_Click
            /// resets it to null, so null after a run means the stage failed, was stopped or was
            /// not run.
            /// </summary>
            public string Outcome;
            /// <summary>
            /// Reads the checkbox live, so it stays meaningful after the run only because
            /// OnBusyChanged locks the checkboxes while busy.
            /// </summary>
            public bool Wanted => Include.IsChecked == true;
        }

        /// <summary>
        /// Rows in the order they were added, which is also the order the jobs run in.
        /// </summary>
        private readonly List<Stage> _stages = new List<Stage>();
        private readonly MetricTile _freed   = new MetricTile { Label = "Space freed" };
        private readonly MetricTile _registry = new MetricTile { Label = "Registry entries" };
        private readonly MetricTile _security = new MetricTile { Label = "Security findings" };

        /// <summary>
        /// Health score of the last run, or -1 while there is none; UpdateRing draws nothing while
        /// it is negative.
        /// </summary>
        private int _score = -1;

        public WizardView()
        {
            InitializeComponent();

            // The order of these calls fixes both the on-screen order and the run order, because
            // Start_Click filters _stages without reordering.
            AddStage("junk",     "Junk Cleaner",    "Temporary files, the Windows Update cache, logs and error reports.");
            AddStage("browser",  "Browser Cleaner", "Cached page data and download history. Cookies and history are left alone.");
            AddStage("registry", "Registry Cleaner","Outdated entries, exported to a .reg file before anything is removed.");
            AddStage("security", "Security Audit",  "Checks Defender, the firewall, BitLocker and open ports. Reads only.");
            AddStage("health",   "Health Score",    "Scores the PC across ten checks once the cleanup is finished.");

            // The three summary tiles share one size and spacing and are hosted in ResultHost,
            // which Start_Click makes visible.
            foreach (MetricTile tile in new[] { _freed, _registry, _security })
            {
                tile.Width  = 196;
                tile.Margin = new Thickness(0, 0, 10, 10);
                ResultHost.Children.Add(tile);
            }

            Log.Muted("Nothing is changed until you select Start tune-up.");
            // Rebuilds the dash pattern whenever the view changes size, since the arc length
            // depends on the ring's actual size.
            SizeChanged += delegate { UpdateRing(); };
            ScoreRing.SizeChanged += delegate { UpdateRing(); }; // the ring starts Collapsed, so it has no size until first shown
        }

        /// <summary>
        /// Disabling the checkboxes during a run keeps Wanted stable, which matters because
        /// Find(...).Wanted and ShowVerdict read it again after the run.
        /// </summary>
        protected override void OnBusyChanged(bool busy)
        {
            StartButton.IsEnabled       = !busy;
            CancelButton.IsEnabled      = busy;
            foreach (Stage stage in _stages) stage.Include.IsEnabled = !busy;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => Cancel();

        #endregion
        #region Stages

        /// <summary>
        /// Builds one card with four columns: checkbox, status glyph, title and description (the
        /// only stretching column), and a right-aligned result text capped at 170 pixels.
        /// </summary>
        private void AddStage(string id, string title, string description)
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            CheckBox include = new CheckBox
            {
                IsChecked       = true,
                VerticalAlignment = VerticalAlignment.Center,
                Margin          = new Thickness(0, 0, 12, 0),
                ToolTip         = "Include " + title + " in the tune-up",
            };

            TextBlock glyph = new TextBlock
            {
                Text              = Icons.Arrow,
                FontSize          = 15,
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(0, 0, 12, 0),
            };
            // Resource references rather than fixed brushes let the row follow later changes to
            // those resources.
            glyph.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
            glyph.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");
            Grid.SetColumn(glyph, 1);

            TextBlock name = new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold };
            name.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");

            TextBlock summary = new TextBlock
            {
                Text         = description,
                FontSize     = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(0, 2, 0, 0),
            };
            summary.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");

            StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(name);
            text.Children.Add(summary);
            Grid.SetColumn(text, 2);

            TextBlock result = new TextBlock
            {
                FontSize          = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(12, 0, 0, 0),
                TextAlignment     = TextAlignment.Right,
                MaxWidth          = 170,
                TextWrapping      = TextWrapping.Wrap,
            };
            result.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            Grid.SetColumn(result, 3);

            grid.Children.Add(include);
            grid.Children.Add(glyph);
            grid.Children.Add(text);
            grid.Children.Add(result);

            Border border = new Border
            {
                Child   = grid,
                Padding = new Thickness(14, 12, 14, 12),
                Margin  = new Thickness(0, 0, 0, 8),
            };
            border.SetResourceReference(FrameworkElement.StyleProperty, "Card");
            StageHost.Children.Add(border);

            // Only the glyph and result text are kept for later updates; the title and description
            // never change.
            _stages.Add(new Stage { Id = id, Title = title, Include = include, Glyph = glyph, Result = result });
        }

        /// <summary>
        /// Wrapped in OnUi so the run loop can call it from inside RunAsync; a null result leaves
        /// the current result text untouched, while an empty string clears it.
        /// </summary>
        private void SetStageState(Stage stage, StageState state, string result = null) => OnUi(() =>
        {
            switch (state)
            {
                case StageState.Running:
                    stage.Glyph.Text = "\uE768";
                    stage.Glyph.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                    break;
                case StageState.Done:
                    stage.Glyph.Text = "\uE930";
                    stage.Glyph.SetResourceReference(TextBlock.ForegroundProperty, "SuccessBrush");
                    break;
                case StageState.Skipped:
                    stage.Glyph.Text = "\uE711";
                    stage.Glyph.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");
                    break;
                case StageState.Failed:
                    stage.Glyph.Text = "\uEA39";
                    stage.Glyph.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
                    break;
                default:
                    stage.Glyph.Text = Icons.Arrow;
                    stage.Glyph.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");
                    break;
            }

            if (result != null)
            {
                stage.Result.Text = result;
                // Only a Failed state gets the danger colour on the result text; every other state
                // resets it to the secondary colour, undoing an earlier failure.
                stage.Result.SetResourceReference(TextBlock.ForegroundProperty,
                    state == StageState.Failed ? "DangerBrush" : "TextSecondaryBrush");
            }
        });

        /// <summary>
        /// Returns null for an unknown id; the callers only pass ids added in the constructor.
        /// </summary>
        private Stage Find(string id) => _stages.FirstOrDefault(s => s.Id == id);

        #endregion
        #region Running

        private async void Start_Click(object sender, RoutedEventArgs e)
        {
            // Snapshot of the ticked stages taken before the run, in row order.
            List<Stage> wanted = _stages.Where(s => s.Wanted).ToList();
            if (wanted.Count == 0)
            {
                Prompt.Info("Tick at least one job to run.", "One-click tune-up");
                return;
            }

            // The confirmation text lists only the ticked jobs, so declining here leaves every row
            // and tile as it was.
            if (!Prompt.ConfirmDestructive(BuildConfirmation(wanted), "Run the tune-up")) return;

            // Resets every row, not just the ticked ones: ticked rows return to Pending with their
            // old result cleared, and unticked rows are marked Skipped.
            foreach (Stage stage in _stages)
            {
                SetStageState(stage, stage.Wanted ? StageState.Pending : StageState.Skipped,
                              stage.Wanted ? "" : "Skipped");
                // Clearing Outcome is what lets the code after the run tell this run's successes
                // from leftovers of an earlier run.
                stage.Outcome = null;
            }

            Log.Clear();
            Log.WriteHeading("One-click tune-up");
            if (!App.IsElevated) Log.Warn("NorraTia is not running as Administrator. System folders and machine-wide registry entries will be skipped.");

            // Hides the previous score and ring until the health stage supplies a new one.
            _score = -1;
            ScoreText.Text                  = "…";
            ScoreRing.Visibility            = Visibility.Collapsed;
            HeadlineText.Text               = "Tuning up…";
            VerdictText.Text                = "Working through " + Format.Count(wanted.Count, "job") + ".";
            Progress.Visibility             = Visibility.Visible;
            Progress.Value                  = 0;
            // The maximum is the number of ticked jobs, because the loop adds one for each job it
            // finishes, fails or stops.
            Progress.Maximum                = wanted.Count;
            ResultsHeading.Visibility       = Visibility.Visible;
            ResultHost.Visibility           = Visibility.Visible;
            foreach (MetricTile tile in new[] { _freed, _registry, _security }) tile.SetPending();

            // Totals are captured by the lambda below and filled in by the Run* methods; they stay
            // at zero for any job that is not run.
            long   freedBytes     = 0;
            int    registryRemoved = 0;
            int    registryFailed  = 0;
            int    securityBad     = 0;
            int    securityWarn    = 0;
            int    securityTotal   = 0;
            bool   canceled        = false;

            await RunAsync("Running the tune-up", token =>
            {
                foreach (Stage stage in wanted)
                {
                    // A stop request is checked between jobs; a job that was never started keeps
                    // its Pending row with an empty result.
                    if (token.IsCancellationRequested) { canceled = true; break; }
                    SetStageState(stage, StageState.Running, "Running…");

                    try
                    {
                        switch (stage.Id)
                        {
                            case "junk":
                                freedBytes += RunJunk(token, stage);
                                break;

                            case "browser":
                                freedBytes += RunBrowsers(token, stage);
                                break;

                            case "registry":
                                // The out arguments write straight into the captured locals, so
                                // RunRegistry's opening zeroes are what remain if it throws
                                // part-way.
                                RunRegistry(token, stage, out registryRemoved, out registryFailed);
                                break;

                            case "security":
                                RunSecurity(stage, out securityTotal, out securityBad, out securityWarn);
                                break;

                            case "health":
                                RunHealth(stage);
                                break;
                        }

                        // Every Run* path that returns normally sets Outcome, so the row shows
                        // that summary next to the done glyph.
                        SetStageState(stage, StageState.Done, stage.Outcome);
                    }
                    catch (OperationCanceledException)
                    {
                        // A stop raised inside a job marks that row Stopped and ends the loop,
                        // leaving the remaining jobs unrun.
                        canceled = true;
                        SetStageState(stage, StageState.Skipped, "Stopped");
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is logged and marked, and the loop moves on to the
                        // next job.
                        Log.Error(stage.Title + " failed: " + ex.Message);
                        SetStageState(stage, StageState.Failed, "Failed");
                    }

                    // Copies the running total so the queued UI update shows the value as of this
                    // job, not whatever freedBytes holds when the delegate runs.
                    long freedSoFar = freedBytes;
                    OnUi(delegate
                    {
                        Progress.Value += 1;
                        _freed.Set(Format.Bytes(freedSoFar), MetricState.Good, "reclaimed on disk");
                    });
                }

                // Rethrown after the loop so a stop reaches RunAsync as a cancellation instead of
                // a normal finish.
                if (canceled) throw new OperationCanceledException();
            });

            Progress.Visibility = Visibility.Collapsed;

            // Final freed figure: Good when anything was reclaimed, Neutral for zero.
            _freed.Set(Format.Bytes(freedBytes),
                       freedBytes > 0 ? MetricState.Good : MetricState.Neutral,
                       "reclaimed on disk");

            // A stage's Outcome is set only when it finishes, so a failed or stopped one has none.
            if (Find("registry").Outcome != null) _registry.Set(registryRemoved.ToString(),
                                                       registryFailed > 0 ? MetricState.Warning : MetricState.Good,
                                                       registryFailed > 0 ? registryFailed + " could not be removed"
                                                                          : "removed");
            else _registry.Set("—", MetricState.Neutral, Find("registry").Wanted ? "did not finish" : "skipped");

            // Tile value is the number of Bad plus Warning checks; for example 1 Bad and 2 Warning
            // out of 10 shows 3, Bad, "of 10 checks need attention".
            if (Find("security").Outcome != null)
            {
                int needsAttention = securityBad + securityWarn;
                _security.Set(needsAttention.ToString(),
                              securityBad > 0 ? MetricState.Bad : securityWarn > 0 ? MetricState.Warning : MetricState.Good,
                              needsAttention == 0 ? "all " + securityTotal + " checks passed"
                                                  : "of " + securityTotal + " checks need attention");
            }
            else _security.Set("—", MetricState.Neutral, Find("security").Wanted ? "did not finish" : "skipped");

            // Passes the same attention count the tile shows, so the verdict and the tile agree.
            ShowVerdict(canceled, freedBytes, registryRemoved, securityBad + securityWarn);
        }

        /// <summary>
        /// Builds one bullet per ticked job in run order; the registry bullet mentions a restore
        /// point only when the same setting RunRegistry reads is on.
        /// </summary>
        private string BuildConfirmation(List<Stage> wanted)
        {
            List<string> steps = new List<string>();
            foreach (Stage stage in wanted)
            {
                switch (stage.Id)
                {
                    case "junk":     steps.Add("• Delete temporary files, the Windows Update cache, Windows logs and error reports."); break;
                    case "browser":  steps.Add("• Clear browser cache and download history. Cookies, browsing history and saved sessions are not touched."); break;
                    case "registry": steps.Add("• Remove outdated registry entries" + (Settings.Instance.CreateRestorePoint
                                                   ? ", after a restore point and a .reg export."
                                                   : ", after a .reg export.")); break;
                    case "security": steps.Add("• Audit security settings. Reads only — nothing is changed."); break;
                    case "health":   steps.Add("• Work out a health score. Reads only — nothing is changed."); break;
                }
            }

            return "NorraTia will:\n\n" + string.Join("\n", steps) +
                   "\n\nNo programs are uninstalled and no Windows settings are changed. Deleted files cannot be recovered.";
        }

        /// <summary>
        /// A stop ends early with its own message and skips the Done heading and success line.
        /// </summary>
        private void ShowVerdict(bool canceled, long freedBytes, int registryRemoved, int securityAttention)
        {
            if (canceled)
            {
                HeadlineText.Text = "Tune-up stopped";
                VerdictText.Text  = "Whatever finished before you stopped has been kept. Select Start tune-up to run the rest.";
                Log.Warn("Stopped at your request.");
                return;
            }

            // Remarks list only positive totals; with none, a wanted stage without an Outcome
            // means something failed, otherwise there was nothing to clear.
            List<string> remarks = new List<string>();
            if (freedBytes > 0) remarks.Add(Format.Bytes(freedBytes) + " freed");
            if (registryRemoved > 0) remarks.Add(Format.Count(registryRemoved, "registry entry", "registry entries") + " removed");

            HeadlineText.Text = "Tune-up finished";
            // The security sentence is added only when the audit found something or finished
            // cleanly; if it did not run or failed, nothing is said about it.
            VerdictText.Text  = (remarks.Count > 0 ? string.Join(", ", remarks) + ". "
                                                   : _stages.Any(s => s.Wanted && s.Outcome == null) ? "Some jobs failed — see the log. " : "Nothing needed clearing. ") +
                                (securityAttention > 0
                                    ? Format.Count(securityAttention, "security check") + " worth a look — open the Security Audit section for the detail."
                                    : Find("security").Outcome != null ? "Security checks look fine." : "");

            Log.WriteHeading("Done");
            Log.Success(VerdictText.Text);
        }

        #endregion
        #region Stage implementations

        /// <summary>
        /// Cleans only the categories marked DefaultOn, one after another; a stop is honoured
        /// between categories, not inside one, and the progress callback is ignored.
        /// </summary>
        private long RunJunk(CancellationToken token, Stage stage)
        {
            Log.WriteHeading("Junk Cleaner");
            long freed = 0;

            // GetCategories().Where is lazy, so the categories are filtered as the loop walks
            // them.
            IEnumerable<JunkCategory> categories = JunkCleanerService.GetCategories().Where(c => c.DefaultOn);
            foreach (JunkCategory category in categories)
            {
                token.ThrowIfCancellationRequested();
                long bytes = JunkCleanerService.Clean(category, s => { });
                freed += bytes;
                Log.Write(category.Name + ": " + Format.Bytes(bytes));
            }

            stage.Outcome = Format.Bytes(freed) + " freed";
            Log.Success("Freed " + Format.Bytes(freed) + ".");
            return freed;
        }

        private long RunBrowsers(CancellationToken token, Stage stage)
        {
            Log.WriteHeading("Browser Cleaner");

            // With no profiles the stage still finishes, with a zero total and its own outcome
            // text.
            List<BrowserProfile> profiles = BrowserCleanerService.FindProfiles();
            if (profiles.Count == 0)
            {
                stage.Outcome = "No browsers found";
                Log.Muted("No supported browser profiles were found for this user.");
                return 0;
            }

            List<string> running = BrowserCleanerService.RunningBrowsers(profiles).ToList();
            // Running browsers are only reported; the cleanup goes ahead and the warning says
            // files in use are skipped.
            if (running.Count > 0) Log.Warn(string.Join(", ", running) + " running — files in use will be skipped.");

            // Only the data kinds marked DefaultOn are cleared, and each is applied to every
            // profile.
            List<BrowserDataKind> kinds = BrowserCleanerService.GetDataKinds().Where(k => k.DefaultOn).ToList();

            long freed = 0;
            foreach (BrowserProfile profile in profiles)
            {
                // A stop is honoured between profiles; one profile's data kinds are all cleared
                // together.
                token.ThrowIfCancellationRequested();
                long bytes = 0;
                foreach (BrowserDataKind kind in kinds)
                    bytes += BrowserCleanerService.Clean(profile, kind, s => { });
                freed += bytes;
                Log.Write(profile.Browser + " — " + profile.ProfileName + ": " + Format.Bytes(bytes));
            }

            stage.Outcome = Format.Bytes(freed) + " freed";
            Log.Success(Format.Count(profiles.Count, "profile") + " cleaned, " + Format.Bytes(freed) + " freed.");
            return freed;
        }

        /// <summary>
        /// Runs in a fixed order: optional restore point, full scan, export of the affected keys,
        /// then removal.
        /// </summary>
        private void RunRegistry(CancellationToken token, Stage stage, out int removed, out int failed)
        {
            // Zeroed first because the out targets are the caller's captured locals, and any throw
            // below leaves them at these values.
            removed = 0;
            failed  = 0;

            Log.WriteHeading("Registry Cleaner");

            // The restore point depends on the same setting BuildConfirmation used to word the
            // registry bullet.
            if (Settings.Instance.CreateRestorePoint)
            {
                Log.Muted("Creating a restore point…");
                RegistryBackup.CreateRestorePoint("NorraTia one-click tune-up", Log.Sink);
            }

            token.ThrowIfCancellationRequested();

            // Enables every scan category by passing an array of the scanner's category count, all
            // set to true.
            bool[] all = new bool[RegistryScannerUtils.Categories.Length];
            Array.Fill(all, true);
            List<RegistryIssue> issues = RegistryScannerUtils.RunScan(all, s => { });
            token.ThrowIfCancellationRequested();

            // An empty scan counts as a success with no export and no removal.
            if (issues.Count == 0)
            {
                stage.Outcome = "Nothing to fix";
                Log.Success("The registry looks clean.");
                return;
            }

            Log.Write(Format.Count(issues.Count, "issue") + " found.");
            // Logs the count per category, largest first, before anything is removed.
            foreach (IGrouping<string, RegistryIssue> group in issues.GroupBy(i => i.Category).OrderByDescending(g => g.Count()))
                Log.Muted("  " + group.Key + ": " + group.Count());

            Log.Muted("Exporting the affected keys…");
            // Each key path is exported once, ignoring case and skipping empty paths, so the .reg
            // backup exists before CleanIssues runs.
            RegistryBackup.ExportKeys(issues.Select(i => i.KeyPath).Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), Log.Sink);
            // CleanIssues receives no token, so within this stage this is the last point at which
            // a stop takes effect.
            token.ThrowIfCancellationRequested();

            (removed, failed) = RegistryScannerUtils.CleanIssues(issues, s => { });

            stage.Outcome = Format.Count(removed, "entry", "entries") + " removed";
            Log.Success("Removed " + Format.Count(removed, "entry", "entries") +
                        (failed > 0 ? ", " + failed + " could not be removed." : "."));
        }

        /// <summary>
        /// Takes no token, so a stop request cannot interrupt the audit once it has begun.
        /// </summary>
        private void RunSecurity(Stage stage, out int total, out int bad, out int warn)
        {
            Log.WriteHeading("Security Audit");

            List<SecurityCheck> checks = SecurityService.RunChecks();
            total = checks.Count;
            // Only the Bad and Warning levels are counted; any other level is logged muted and
            // counts as a pass.
            bad   = checks.Count(c => c.Level == SecurityLevel.Bad);
            warn  = checks.Count(c => c.Level == SecurityLevel.Warning);

            foreach (SecurityCheck check in checks)
            {
                string line = check.Name + ": " + check.Value;
                if (check.Level == SecurityLevel.Bad)      Log.Error(line);
                else if (check.Level == SecurityLevel.Warning) Log.Warn(line);
                else                                          Log.Muted(line);
            }

            int needsAttention = bad + warn;
            // For example 10 checks with 3 Bad or Warning gives the Format.Count text for 3
            // findings followed by "of 10".
            stage.Outcome = needsAttention == 0 ? "All " + total + " checks passed"
                                                : Format.Count(needsAttention, "finding") + " of " + total;

            if (needsAttention == 0) Log.Success("Every check passed."); else Log.Warn(Format.Count(needsAttention, "check") + " worth a look.");
        }

        /// <summary>
        /// Logs each row of the breakdown, muted at full marks and as a warning otherwise, then
        /// hands the total to the UI thread.
        /// </summary>
        private void RunHealth(Stage stage)
        {
            Log.WriteHeading("Health Score");

            (int score, List<(string category, int max, int earned, string detail)> breakdown) result =
                HealthScoreCalculator.Calculate();

            foreach (var row in result.breakdown)
            {
                string line = row.category + ": " + row.earned + "/" + row.max + (string.IsNullOrEmpty(row.detail) ? "" : " — " + row.detail);
                if (row.earned == row.max) Log.Muted(line); else Log.Warn(line);
            }

            stage.Outcome = result.score + " / 100";
            Log.Success("Health score: " + result.score + " out of 100.");

            // ApplyScore touches controls, so it goes through OnUi like the other updates made
            // during the run.
            OnUi(() => ApplyScore(result.score));
        }

        /// <summary>
        /// Shows the score and picks a colour for both the text and the ring: 80 or more success,
        /// 50 to 79 warning, below 50 danger; for example 65 is warning.
        /// </summary>
        private void ApplyScore(int score)
        {
            _score = score;
            ScoreText.Text       = score.ToString();
            ScoreRing.Visibility = Visibility.Visible;

            string brush = score >= 80 ? "SuccessBrush" : score >= 50 ? "WarningBrush" : "DangerBrush";
            ScoreText.SetResourceReference(TextBlock.ForegroundProperty, brush);
            ScoreRing.SetResourceReference(Shape.StrokeProperty, brush);

            // Draws at once; if the ring still has no size, the SizeChanged handlers draw it once
            // layout gives it one.
            UpdateRing();
        }

        // Draws the score ring as a proportional arc.
        private void UpdateRing()
        {
            // No score yet, so the ring keeps whatever pattern it already has.
            if (_score < 0) return;

            // Subtracting the stroke thickness gives the diameter of the stroke's centre line,
            // whose circumference is the length the dash pattern runs along.
            double diameter = Math.Min(ScoreRing.ActualWidth, ScoreRing.ActualHeight) - ScoreRing.StrokeThickness;
            if (diameter <= 0) return;

            double radius   = diameter / 2;
            double full     = 2 * Math.PI * radius;
            // The score is clamped to 0–100 before scaling; for example a 120-pixel ring with a
            // 10-pixel stroke gives radius 55 and full ≈ 345.6, and a score of 75 fills ≈ 259.2.
            double filled   = full * Math.Max(0, Math.Min(100, _score)) / 100;
            double stroke   = ScoreRing.StrokeThickness;

            // Dash lengths are in multiples of the stroke thickness, so both parts are divided by
            // it; the example gives {25.92, 8.64}. The gap is kept above zero because at a score
            // of 100 it would otherwise be exactly zero.
            ScoreRing.StrokeDashArray = new DoubleCollection { filled / stroke, Math.Max(0.0001, (full - filled) / stroke) };
        }

        #endregion
    }
}
