using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PcOptimizer.Controls;
using PcOptimizer.Core;
using PcOptimizer.Services;

namespace PcOptimizer.Pages;

/// <summary>
/// Stottercheck als Dialog über der Shell – auf Wunsch von jedem Bereich aus. Statt den Nutzer
/// jedes Mal in den Stutter-Tab zu schicken und mit ihm zurück, liegt das Ergebnis jetzt als
/// modales Fenster über der aktuellen Seite; man schließt es und ist wieder da, wo man war.
/// </summary>
public partial class StutterOverlay : UserControl
{
    private readonly Action _close;
    private readonly Action<string> _navigate;

    public StutterOverlay(Action close, Action<string> navigate)
    {
        _close = close;
        _navigate = navigate;
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            Dim.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
            // Started only after the fade-in has begun; the check is awaited so the dialog is
            // already visible while it runs.
            await RunAsync();      // erst nach dem ersten Render, sonst scheint der WMI-Block die Maske zu schlucken
        };
    }

    private async Task RunAsync()
    {
        AgainButton.IsEnabled = false;
        Running.Visibility = Visibility.Visible;
        ResultScroll.Visibility = Summary.Visibility = Visibility.Collapsed;

        // Progress reports from the worker thread are posted back to the UI thread that created
        // this object.
        var step = new Progress<string>(s => StepText.Text = Loc.T("Prüfe ") + Loc.T(s));
        List<Finding> findings;
        try
        {
            findings = await Task.Run(() => StutterCheck.Run(step));
        }
        catch (Exception ex)
        {
            App.Log(ex);
            // A failed check shows its error as a problem, never as a clean result.
            findings = [new() { Level = FindingLevel.Bad, Title = "Analyse fehlgeschlagen", Detail = ex.Message }];
        }

        BadCount.Text  = Loc.F("{0} Probleme",   findings.Count(f => f.Level == FindingLevel.Bad));
        WarnCount.Text = Loc.F("{0} Warnungen",  findings.Count(f => f.Level == FindingLevel.Warn));
        InfoCount.Text = Loc.F("{0} Hinweise",   findings.Count(f => f.Level == FindingLevel.Info));
        OkCount.Text   = Loc.F("{0} in Ordnung", findings.Count(f => f.Level == FindingLevel.Ok));

        Fx.ResetStagger();
        // Rows wrap the findings so a fix can change a row's state without running the check
        // again.
        List.ItemsSource = findings.Select(f => new FindingRow(f)).ToList();

        Running.Visibility = Visibility.Collapsed;
        ResultScroll.Visibility = Summary.Visibility = Visibility.Visible;
        AgainButton.IsEnabled = true;
        // genug Höhe für das Ergebnis (ohne Vorgabe springt das Fenster hin und her)
        Dialog.TrackFor(600);
    }

    /// <summary>Kopie der Treffer-Zeile, die den Fix-Zustand ohne Fensterneubau anzeigen kann.
    /// Ein Klick auf „Beheben“ würde das ganze Prüfergebnis wegwerfen.</summary>
    public sealed class FindingRow(Finding f) : Observable
    {
        private string? _fixText;
        private bool _done, _busy;

        public Finding Finding { get; } = f;
        public string Title => Loc.T(Finding.Title);
        public string Detail => Loc.T(Finding.Detail);
        public Brush DotBrush => (Brush)Application.Current.FindResource(Finding.Level switch
        {
            FindingLevel.Bad => "Bad", FindingLevel.Warn => "Warn",
            FindingLevel.Info => "AccentBright", _ => "Good",
        });
        /// <summary>
        /// A row offers a button only if it has a label and either an action or a target area.
        /// </summary>
        public bool HasFix => Finding.FixText != null && (Finding.Fix != null || Finding.GoTo != null);
        public string FixText
        {
            // The label set after a fix wins over the finding's own; with neither, an empty string
            // is translated.
            get => Loc.T(_fixText ?? Finding.FixText ?? "");
            set => Set(ref _fixText, value);
        }
        public bool CanFix => !_done && !_busy;

        public void SetBusy(bool b) { _busy = b; Raise(nameof(CanFix)); }
        public void MarkDone()      { _done = true; FixText = Loc.T("Erledigt"); Raise(nameof(CanFix)); }
    }

    private async void Fix_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not FindingRow row) return;

        // Navigation wins over a fix; the dialog first fades out and only then switches the page.
        if (row.Finding.GoTo is { } page)                            // diese Sache liegt in einem anderen Bereich
        {
            Close(() => _navigate(page));
            return;
        }
        // In read-only mode a fix button does nothing.
        if (row.Finding.Fix is not { } fix || AppSettings.ReadOnly) return;

        row.SetBusy(true);
        try
        {
            MainWindow.ShowToast(Loc.T(await Task.Run(fix)), ToastKind.Success);
            // After a successful fix CanFix stays false even when the busy flag is cleared, so it
            // cannot be run twice.
            row.MarkDone();                                    // bleibt sichtbar – so sieht man, was geschah
        }
        catch (Exception ex) { MainWindow.ShowToast(Loc.T(ex.Message), ToastKind.Error); }
        finally { row.SetBusy(false); }
    }

    private async void Again_Click(object sender, RoutedEventArgs e) => await RunAsync();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Close(Action? after = null)
    {
        var anim = new DoubleAnimation(0, TimeSpan.FromMilliseconds(180));
        // The owner is told to close only after the fade-out, and navigation happens after that.
        anim.Completed += (_, _) => { _close(); after?.Invoke(); };
        Dim.BeginAnimation(OpacityProperty, anim);
    }
}
