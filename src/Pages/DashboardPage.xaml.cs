/*
 * Shows live system load and a PC health score on one page. Each snapshot from the monitor's
 * Updated event is moved onto the UI thread and updates the CPU, GPU and RAM gauges and graphs,
 * the temperature badges, the process rows and the disk rows. The score analysis runs on a
 * thread-pool task when the page first loads and again on request. Its report is kept in _report
 * and passed to the main window's optimizer, whose callback runs the analysis again. Ending a
 * process takes two clicks, tracked by _pendingKill and _pendingSince.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PcOptimizer.Core;
using PcOptimizer.Services;

namespace PcOptimizer.Pages;

/// <summary>Dashboard: Gesundheitsscore, Live-Gauges mit Sparklines, Prozessliste, Datenträger.</summary>
public partial class DashboardPage : UserControl
{
    /// <summary>
    /// Used is the disk's used percentage; BarBrush is chosen from it in Apply.
    /// </summary>
    public sealed record DiskRow(string Title, string FreeText, double Used, string PercentText, Brush BarBrush);

    public sealed class ProcRow
    {
        public required int Pid { get; init; }
        public required string Name { get; init; }
        public required string CpuText { get; init; }
        public required Brush CpuBrush { get; init; }
        public required string RamText { get; init; }
        /// <summary>
        /// ToRow always sets this label, so the default only matters for rows built elsewhere.
        /// </summary>
        public string KillText { get; init; } = "Beenden";
    }

    private readonly SystemMonitor _monitor;
    private IReadOnlyList<ProcInfo> _lastProcs = Array.Empty<ProcInfo>();
    /// <summary>
    /// PID whose end button is waiting for a confirming second click; null means no button is
    /// waiting.
    /// </summary>
    private int? _pendingKill;
    /// <summary>
    /// Time of the first click; RenderProcs uses it to let the confirmation expire.
    /// </summary>
    private DateTime _pendingSince;
    private ScoreReport? _report;
    /// <summary>
    /// Stops analyses from overlapping, and OpenOptimizerWhenReadyAsync waits on it.
    /// </summary>
    private bool _scoring;

    public DashboardPage(SystemMonitor monitor)
    {
        InitializeComponent();
        _monitor = monitor;
        _monitor.Updated += OnSnapshot;
        // Leaving the page clears the waiting confirmation, so the next render shows plain labels.
        Unloaded += (_, _) => _pendingKill = null;
        Loaded += async (_, _) =>
        {
            // Loaded can fire each time the page is shown again, so the analysis runs only if no
            // report exists yet.
            if (_report == null) await Rescore();
        };
    }

    private void PawnIo_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://pawnio.eu") { UseShellExecute = true });
    }

    private async Task Rescore()
    {
        // A second call returns at once and does not wait for the analysis already running.
        if (_scoring) return;
        _scoring = true;
        // The button comes back only when fixable problems exist, so it stays disabled if the
        // analysis fails.
        OptimizeButton.IsEnabled = false;
        ScoreGrade.Text = Loc.T("Analysiere deinen PC …");
        ScoreSub.Text = Loc.T("Prüft Bildschirm, Energie, Tweaks, Datenmüll und Autostart.");

        try
        {
            // The analysis runs off the UI thread, and the code after the await goes back to the
            // UI thread, which lets it set controls.
            _report = await Task.Run(OptimizeService.Analyze);
            // Both values start again from 0, so every new score animates up from zero.
            ScoreRing.Value = 0;
            ScoreRing.AnimateTo(_report.Score);
            ScoreNumber.Value = 0;
            ScoreNumber.AnimateTo(_report.Score);
            ScoreGrade.Text = Loc.T(OptimizeService.Grade(_report.Score));

            var issues = _report.Problems.ToList();
            var fixable = issues.Count(p => p.CanFix);
            ScoreSub.Text = issues.Count == 0
                ? Loc.T("Alles optimal eingestellt.")
                : Loc.F("{0} Verbesserungen gefunden, {1} davon mit einem Klick – bis zu {2} Punkte möglich.",
                    issues.Count, fixable, _report.Potential);

            // Only the first three problems are listed here; the count above covers all of them.
            ScoreIssues.ItemsSource = issues.Take(3).Select(p => Loc.T(p.Title) + ": " + p.Detail).ToList();
            OptimizeButton.IsEnabled = fixable > 0;
        }
        catch (Exception ex)
        {
            App.Log(ex);
            ScoreGrade.Text = Loc.T("Analyse fehlgeschlagen");
            ScoreSub.Text = ex.Message;
        }
        finally
        {
            _scoring = false;
        }
    }

    private void Optimize_Click(object sender, RoutedEventArgs e)
    {
        if (_report == null || Application.Current.MainWindow is not MainWindow win) return;
        win.ShowOptimizer(_report, () => _ = Rescore());
    }

    private async void Rescore_Click(object sender, RoutedEventArgs e) => await Rescore();

    private void Stutter_Click(object sender, RoutedEventArgs e)
    {
        (Application.Current.MainWindow as MainWindow)?.ShowStutterCheck();
    }

    /// <summary>Für Klick „Score verbessern" außerhalb des Dashboards: wartet kurz,
    /// bis eine Analyse fertig ist, und öffnet dann den Optimierer.</summary>
    public async Task OpenOptimizerWhenReadyAsync()
    {
        // Waits at most 150 × 200 ms = 30 s; if there is still no report after that, nothing
        // opens.
        for (var i = 0; i < 150 && (_report == null || _scoring); i++)
            await Task.Delay(200);

        if (_report != null && Application.Current.MainWindow is MainWindow win)
            win.ShowOptimizer(_report, () => _ = Rescore());
    }

    /// <summary>Öffnet den Optimierer, falls schon eine Analyse vorliegt.
    /// Gibt false zurück, wenn noch keine Analyse da ist.</summary>
    public bool OpenOptimizerForSnapshot()
    {
        if (_report == null) return false;
        // Returns true even when Optimize_Click finds no MainWindow and opens nothing.
        Optimize_Click(this, new RoutedEventArgs());
        return true;
    }

    private static readonly Brush TextB = Brush("#F3F2F7");
    private static readonly Brush Muted = Brush("#A09FAD");
    private static readonly Brush Warn = Brush("#FBBF24");
    private static readonly Brush Bad = Brush("#F87171");
    private static readonly Brush Accent = Brush("#EE6AE2");

    private static SolidColorBrush Brush(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // A frozen brush cannot change and can be shared by all rows and threads.
        b.Freeze();
        return b;
    }

    // Messwerte können vom Hintergrund-Thread kommen → Marshalling über den Dispatcher.
    private void OnSnapshot(Snapshot s) => Dispatcher.BeginInvoke(() => Apply(s));

    private void Apply(Snapshot s)
    {
        // Hardware-Zeile (ein kombiniertes Panel, kein Kachel-Puzzle)
        HwLine.Text = $"{_monitor.CpuName}   ·   {_monitor.GpuName}   ·   {Format.Bytes(s.RamTotal)} RAM";

        // CPU
        CpuValue.AnimateTo(s.Cpu);
        CpuGraph.Push(s.Cpu);
        SetTemp(CpuTempBadge, CpuTemp, s.CpuTemp, warn: 80, bad: 90);

        // GPU
        var gpu = s.Gpu ?? 0;
        GpuValue.AnimateTo(gpu);
        GpuGraph.Push(gpu);
        SetTemp(GpuTempBadge, GpuTemp, s.GpuTemp, warn: 80, bad: 88);

        // RAM
        RamValue.AnimateTo(s.Ram);
        RamGraph.Push(s.Ram);
        RamDetail.Text = $"{Format.Bytes(s.RamUsed)} / {Format.Bytes(s.RamTotal)}";

        // Hinweis, wenn Temperaturen unlesbar sind (PawnIO fehlt)
        if (!string.IsNullOrEmpty(_monitor.TempHint))
        {
            TempHint.Text = Loc.T(_monitor.TempHint);
            TempHintRow.Visibility = Visibility.Visible;
            PawnIoButton.Visibility = _monitor.TempHint.Contains("PawnIO") ? Visibility.Visible : Visibility.Collapsed;
        }

        // Prozesse (nur die Top 8)
        if (s.TopProcesses != null)
        {
            // Keeps a copy of the rows so that Kill_Click can draw them again between snapshots.
            _lastProcs = s.TopProcesses.Take(8).ToList();
            RenderProcs();
        }

        // Datenträger
        if (s.Disks != null)
        {
            DiskList.ItemsSource = s.Disks.Select(d => new DiskRow(
                string.IsNullOrWhiteSpace(d.Label) ? d.Name : $"{d.Label} ({d.Name})",
                Loc.F("{0} frei von {1}", Format.Bytes(d.Free), Format.Bytes(d.Total)),
                d.UsedPercent,
                $"{d.UsedPercent:0} %",
                d.UsedPercent > 90 ? Bad : d.UsedPercent > 80 ? Warn : Accent)).ToList();
        }
    }

    private void SetTemp(Border badge, TextBlock text, double? t, double warn, double bad)
    {
        // A temperature that cannot be read hides the badge instead of showing a value.
        if (t == null) { badge.Visibility = Visibility.Collapsed; return; }
        badge.Visibility = Visibility.Visible;
        text.Text = $"{t:0} °C";
        // Example: a CPU at 85 °C, with warn 80 and bad 90, gets BadgeWarn.
        badge.Style = (Style)FindResource(t >= bad ? "BadgeBad" : t >= warn ? "BadgeWarn" : "BadgeNeutral");
    }

    private ProcRow ToRow(ProcInfo p) => new() {
        Pid = p.Pid, Name = p.Name, CpuText = $"{p.Cpu:0.0} %",
        CpuBrush = p.Cpu > 25 ? Warn : p.Cpu > 3 ? TextB : Muted,
        RamText = Format.Bytes(p.RamBytes),
        KillText = Loc.T(_pendingKill == p.Pid ? "Sicher?" : "Beenden")
    };

    private void RenderProcs()
    {
        // The 4 s limit is checked only when the rows are drawn, for example on the next snapshot.
        if (_pendingKill != null && (DateTime.Now - _pendingSince).TotalSeconds > 4) _pendingKill = null;
        ProcList.ItemsSource = _lastProcs.Select(ToRow).ToList();
    }

    private void Kill_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold the row it belongs to; any other sender is ignored.
        if ((sender as FrameworkElement)?.Tag is not ProcRow row) return;

        // Erster Klick: nur Warnhinweis. Zweiter Klick innerhalb von 4 s: beenden.
        if (_pendingKill != row.Pid)
        {
            _pendingKill = row.Pid;
            _pendingSince = DateTime.Now;
            RenderProcs();
            return;
        }
        // Cleared before the attempt, so a failed attempt does not leave the button waiting.
        _pendingKill = null;

        try
        {
            // Disposing the Process frees only its handle; the ending itself is done by Kill.
            using var process = Process.GetProcessById(row.Pid);
            process.Kill();
            MainWindow.ShowToast(Loc.F("{0} wurde beendet.", row.Name), ToastKind.Success);
        }
        catch (Exception ex)
        {
            // Any failure, such as a process that has already exited or access being denied, is
            // shown as a toast and is not thrown.
            MainWindow.ShowToast(Loc.F("{0} lässt sich nicht beenden: {1}", row.Name, ex.Message), ToastKind.Error);
        }
        // Resets the labels; an ended process stays in the list until the next snapshot.
        RenderProcs();
    }
}
