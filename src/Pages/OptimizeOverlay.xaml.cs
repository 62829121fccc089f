/*
 * Shows a score report as a dialog where the user picks which problems to fix, previews the
 * resulting score, runs the chosen fixes and then measures again. Each row change recomputes the
 * preview through OptimizeService.Report. Run_Click can first create a restore point, then runs
 * the selected fixes one after another on background threads and writes each outcome into its row.
 * The _running and _finished flags decide whether the run button starts a run or closes the
 * dialog, and whether closing is allowed. Close fades out before calling the host's callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PcOptimizer.Controls;
using PcOptimizer.Core;
using PcOptimizer.Services;
using Brushes = System.Windows.Media.Brushes;

namespace PcOptimizer.Pages;

/// <summary>
/// Ein-Klick-Optimierung: Score anzeigen, Was-wird-gemacht-Liste mit Häkchen,
/// dann fertig. Nichts wird ohne sichtbare Zustimmung angefasst.
/// </summary>
public partial class OptimizeOverlay : UserControl
{
    /// <summary>
    /// Holds every check in the report, passed or not, because the preview score is computed over
    /// all of them; _rows holds only the problems.
    /// </summary>
    readonly List<OptCheck> _checks;
    readonly List<FixRow> _rows;
    readonly Action _onDone;
    bool _running, _finished;

    public OptimizeOverlay(ScoreReport report, Action onDone)
    {
        InitializeComponent();
        _onDone = onDone;
        _checks = report.Checks.ToList();
        // OrderByDescending on a bool puts true first, so rows with a Fix come first; the sort is
        // stable, so the report's order is kept within each group.
        _rows = report.Problems
            .OrderByDescending(c => c.Fix != null) // machbare zuerst
            .Select(c => new FixRow(c))
            .ToList();
        // Subscribing here means every checkbox toggle refreshes the preview score and the run
        // button.
        foreach (var r in _rows) r.SelectionChanged += UpdateProjection;
        List.ItemsSource = _rows;

        ScoreNow.Value = report.Score;
        // Wiederherstellungspunkt braucht Admin; ohne Rechte Häkchen sperren statt Fehler zu kriegen
        RestorePoint.IsEnabled = Admin.IsElevated;
        if (!Admin.IsElevated) { RestorePoint.IsChecked = false; RestorePoint.ToolTip = Loc.T("Braucht Admin-Rechte"); }
        UpdateProjection();

        Loaded += (_, _) =>
        {
            // On load, the backdrop fades in over 200 ms and the dialog grows from 94% to full
            // size around its centre.
            Dim.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
            var sc = new ScaleTransform(0.94, 0.94);
            Dialog.RenderTransformOrigin = new Point(.5, .5);
            Dialog.RenderTransform = sc;
            var a = new DoubleAnimation(0.94, 1, TimeSpan.FromMilliseconds(380)) { EasingFunction = Fx.Spring };
            sc.BeginAnimation(ScaleTransform.ScaleXProperty, a);
            sc.BeginAnimation(ScaleTransform.ScaleYProperty, a);
        };
    }

    void UpdateProjection()
    {
        // Alle ausgewählten checks "beheben" simulieren → Ziel-Score
        var fixedIds = _rows.Where(r => r.Selected).Select(r => r.Check.Id)
                            .ToHashSet();
        // The preview score is taken from the report's Potential value, not from Score.
        var proj = OptimizeService.Report(_checks, fixedIds.Count == 0 ? new HashSet<string> { "__none__" } : fixedIds);
        ScoreAfter.AnimateTo(proj.Potential);

        // With 3 rows ticked the button reads "Optimieren (3)" and is enabled; with none it is
        // disabled.
        int n = fixedIds.Count;
        RunButton.Content = n == 0 ? Loc.T("Nichts ausgewählt") : Loc.F("Optimieren ({0})", n);
        RunButton.IsEnabled = n > 0;
    }

    async void Run_Click(object sender, RoutedEventArgs e)
    {
        // Once a run has finished, the same button reads "Fertig" and only closes the dialog.
        if (_finished) { Close(); return; }
        if (_running) return;
        _running = true;
        RunButton.IsEnabled = false; CancelButton.IsEnabled = false;
        // Lock only disables selection; each row's Selected value stays, and the loop below uses
        // it.
        foreach (var r in _rows) r.Lock();

        if (RestorePoint.IsChecked == true)
        {
            Sub.Text = Loc.T("Erstelle Wiederherstellungspunkt …");
            // If the restore point fails, nothing is changed: the error is shown and the user can
            // run again, with or without the restore point.
            try { await Task.Run(TweakService.CreateRestorePoint); }
            catch (Exception ex)
            {
                App.Log(ex);
                Sub.Text = Loc.T(ex.Message);
                _running = false; RunButton.IsEnabled = true; CancelButton.IsEnabled = true;
                return;
            }
        }

        // Fixes run one at a time, and a failing fix does not stop the rest. The reboot hint
        // counts only fixes that succeeded.
        int ok = 0, failed = 0;
        bool reboot = false;
        foreach (var r in _rows.Where(r => r.Selected))
        {
            Sub.Text = Loc.F("Optimiere: {0} …", r.Title);
            r.SetStatus(Loc.T("läuft …"), "AccentBright");
            try
            {
                // The string the fix returns is shown after the check mark in that row.
                string res = await Task.Run(r.Check.Fix!);
                r.SetStatus("✓ " + res, "Good");
                ok++;
                reboot |= r.Check.NeedsReboot;
            }
            catch (Exception ex)
            {
                r.SetStatus("✗ " + Loc.T(ex.Message), "Bad");
                failed++;
            }
        }

        // neu messen
        Sub.Text = Loc.T("Prüfe neu …");
        // A fresh analysis of the machine, not the earlier preview, supplies the final score.
        var after = await Task.Run(OptimizeService.Analyze);
        AfterLabel.Text = Loc.T("ERGEBNIS");
        ScoreAfter.AnimateTo(after.Score);

        // With ok = 4, failed = 1 and a reboot needed, this reads "Fertig: 4 Verbesserungen
        // angewendet, 1 fehlgeschlagen." followed by the reboot hint and the FPS tip.
        Sub.Text = Loc.F("Fertig: {0} Verbesserungen angewendet", ok) + (failed > 0 ? Loc.F(", {0} fehlgeschlagen", failed) : "") + "."
            + (reboot ? Loc.T(" Ein Neustart holt das Letzte raus.") : "")
            + Loc.T(" Tipp: Jetzt im Spiel nochmal den FPS-Test laufen lassen.");
        _finished = true; _running = false;
        RunButton.Content = Loc.T("Fertig"); RunButton.IsEnabled = true;
        CancelButton.Visibility = Visibility.Collapsed;
        MainWindow.ShowToast(Loc.F("Optimierung abgeschlossen: Score {0}.", after.Score), ToastKind.Success);
    }

    /// <summary>
    /// Closing is ignored while a run is in progress.
    /// </summary>
    void Close_Click(object sender, RoutedEventArgs e) { if (!_running) Close(); }
    void Close()
    {
        // With no start value, the fade runs from the current opacity to 0; the host callback
        // fires only after the fade completes.
        var a = new DoubleAnimation(0, TimeSpan.FromMilliseconds(160));
        a.Completed += (_, _) => _onDone();
        Dim.BeginAnimation(OpacityProperty, a);
    }

    public sealed class FixRow : Observable
    {
        /// <summary>
        /// A row starts ticked only when its check can be fixed and is marked to be fixed by
        /// default.
        /// </summary>
        public FixRow(OptCheck c) { Check = c; _selected = c.CanFix && c.FixByDefault; }
        public OptCheck Check { get; }
        public string Title => Check.Title;
        public string Detail => Check.Detail;
        public bool NeedsReboot => Check.NeedsReboot && Check.CanFix;
        public bool ShowAdmin => Check.Fix != null && Check.NeedsAdmin && !Admin.IsElevated;
        public bool Manual => Check.Fix == null;
        bool _selected;
        bool _locked;
        public bool Selectable => Check.CanFix && !_locked;
        /// <summary>
        /// SelectionChanged fires only when Set reports that the value actually changed.
        /// </summary>
        public bool Selected { get => _selected; set { if (Set(ref _selected, value)) SelectionChanged?.Invoke(); } }
        public void Lock() { _locked = true; Raise(nameof(Selectable)); }
        public event Action? SelectionChanged;

        string _status = "";
        Brush _statusBrush = Brushes.Transparent;
        public string StatusText { get => _status; private set => Set(ref _status, value); }
        public Brush StatusBrush { get => _statusBrush; private set => Set(ref _statusBrush, value); }
        /// <summary>
        /// The brush is looked up by resource key in the application's resources, such as "Good" or
        /// "Bad", and WPF's FindResource throws when the key is missing.
        /// </summary>
        public void SetStatus(string text, string brushKey)
        { StatusText = text; StatusBrush = (Brush)Application.Current.FindResource(brushKey); }
    }
}
