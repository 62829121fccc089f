/*
 * Drives a dialog through five stages: confirm, run the program's uninstaller, scan for leftovers,
 * review them, and report the result. The primary button acts according to the current stage.
 * SetStage is the one place that sets the step dots, visibility, button texts and enabled state
 * for each stage. While the uninstaller runs, a one-second timer checks whether the program is
 * still installed and starts the scan by itself once it is gone. Scanning and removal run on the
 * thread pool through UninstallService, and selection changes in any row update the primary
 * button's count.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PcOptimizer.Controls;
using PcOptimizer.Core;
using PcOptimizer.Services;

namespace PcOptimizer.Pages;

/// <summary>
/// "Saubere Deinstallation": startet den Uninstaller einer Programmzeile, wartet bis
/// das Programm wirklich weg ist, sucht danach alles, was es zurückgelassen hat, und
/// räumt die sicheren Treffer (Papierkorb + Registry-Backup) auf.
/// </summary>
public partial class UninstallOverlay : UserControl
{
    private enum Stage { Confirm, Running, Scanning, Review, Done }

    /// <summary>
    /// Wraps one Leftover for the list. A row starts selected only when its leftover is Strong,
    /// which is how a scan preselects the sure hits. Selected raises Changed only when Set reports
    /// an actual change, and UpdateReviewButton listens to it.
    /// </summary>
    public sealed class LeftoverRow : Observable
    {
        private bool _selected;
        public LeftoverRow(Leftover l) { Leftover = l; _selected = l.Strong; }
        public Leftover Leftover { get; }
        public string Path => Leftover.Path;
        public string Reason => Leftover.Reason.T();
        public string Icon => Leftover.Kind switch { LeftoverKind.File => "\uE8A5", LeftoverKind.Registry => "\uE74C", _ => "\uE8B7" };
        /// <summary>
        /// Leftovers with zero or negative Bytes show an empty size instead of "0 B".
        /// </summary>
        public string SizeText => Leftover.Bytes > 0 ? Format.Bytes(Leftover.Bytes) : "";
        public bool Selected { get => _selected; set { if (Set(ref _selected, value)) Changed?.Invoke(); } }
        public event Action? Changed;
    }

    private readonly InstalledApp _app;
    private readonly Action _close;
    /// <summary>
    /// Both button handlers and the poll read this to decide what to do; only SetStage writes it.
    /// </summary>
    private Stage _stage;
    /// <summary>
    /// Kept so the poll can notice the uninstaller process has exited while the program is still
    /// listed.
    /// </summary>
    private System.Diagnostics.Process? _proc;
    private List<LeftoverRow> _rows = [];
    /// <summary>
    /// Backup path returned by the removal; while it is null, the Done stage hides the button that
    /// opens the backup folder.
    /// </summary>
    private string? _backup;
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so PollUninstaller can touch controls directly.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(1) };

    public UninstallOverlay(InstalledApp app, Action close)
    {
        InitializeComponent();
        _app = app; _close = close;
        Title.Text = app.Name;
        _poll.Tick += (_, _) => PollUninstaller();
        // Set before loading so the buttons carry the Confirm texts from the first frame.
        SetStage(Stage.Confirm);

        Loaded += (_, _) =>
        {
            Dim.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
            var sc = new ScaleTransform(0.94, 0.94);
            Dialog.RenderTransformOrigin = new Point(0.5, 0.5);
            Dialog.RenderTransform = sc;
            var sa = new DoubleAnimation(0.94, 1, TimeSpan.FromMilliseconds(380)) { EasingFunction = Fx.Spring };
            sc.BeginAnimation(ScaleTransform.ScaleXProperty, sa);
            sc.BeginAnimation(ScaleTransform.ScaleYProperty, sa);
        };
        // Stopping here keeps a pending tick from starting a scan after the overlay has left the
        // tree.
        Unloaded += (_, _) => _poll.Stop();
    }

    /// <summary>
    /// First resets the shared state: secondary button visible, primary enabled, footnote empty.
    /// Each case then changes only what differs. Callers that need extra text, such as Scan, must
    /// set it after this call, or it would be overwritten.
    /// </summary>
    private void SetStage(Stage s)
    {
        _stage = s;
        var acc = (Brush)FindResource("AccentBright");
        var good = (Brush)FindResource("Good");
        var faint = (Brush)FindResource("Faint");
        // In Review, for example, the three dots come out as good, accent and faint.
        Dot1.Fill = s is Stage.Confirm or Stage.Running ? acc : good;
        Dot2.Fill = s is Stage.Scanning or Stage.Review ? acc : s == Stage.Done ? good : faint;
        Dot3.Fill = s == Stage.Done ? good : faint;
        LeftoverScroll.Visibility = s == Stage.Review ? Visibility.Visible : Visibility.Collapsed;
        Info.Visibility = s == Stage.Review ? Visibility.Collapsed : Visibility.Visible;
        SecondaryButton.Visibility = Visibility.Visible;
        PrimaryButton.IsEnabled = true;
        FootNote.Text = "";

        switch (s)
        {
            case Stage.Confirm:
                // Empty parts are dropped before joining, so Publisher "X", an empty Version and
                // zero Bytes give just "X" with no stray separators.
                Sub.Text = string.Join("  ·  ", new[] { _app.Publisher, _app.Version, _app.Bytes > 0 ? Format.Bytes(_app.Bytes) : "" }.Where(x => x.Length > 0));
                Info.Text = "Nyra startet jetzt den Deinstaller des Programms – folge dort den Schritten. Danach sucht Nyra nach übrig gebliebenen Ordnern und Registry-Einträgen.".T();
                SecondaryButton.Content = "Abbrechen".T();
                PrimaryButton.Content = "Deinstallation starten".T();
                break;
            case Stage.Running:
                Info.Text = "Der Deinstaller läuft. Folge den Schritten in seinem Fenster – Nyra merkt automatisch, wenn er fertig ist.".T();
                SecondaryButton.Content = "Abbrechen".T();
                PrimaryButton.Content = "Fertig – Reste suchen".T();
                break;
            case Stage.Scanning:
                Info.Text = "Suche übrig gebliebene Ordner, Verknüpfungen und Registry-Einträge …".T();
                SecondaryButton.Visibility = Visibility.Collapsed;
                PrimaryButton.IsEnabled = false;
                PrimaryButton.Content = "Suche …".T();
                break;
            case Stage.Review:
                SecondaryButton.Content = "Nichts löschen".T();
                UpdateReviewButton();
                FootNote.Text = "Ordner gehen in den Papierkorb, Registry-Einträge werden vorher als .reg gesichert.".T();
                break;
            case Stage.Done:
                SecondaryButton.Visibility = _backup != null ? Visibility.Visible : Visibility.Collapsed;
                SecondaryButton.Content = "Backup-Ordner öffnen".T();
                PrimaryButton.Content = "Schließen".T();
                break;
        }
    }

    private void UpdateReviewButton()
    {
        // With three rows and two selected, the button reads "(2)" and is enabled. With none
        // selected, it is disabled, so a removal never starts with an empty list.
        var n = _rows.Count(r => r.Selected);
        PrimaryButton.Content = n == 0 ? "Nichts ausgewählt".T() : "Ausgewählte entfernen ({0})".F(n);
        PrimaryButton.IsEnabled = n > 0;
    }

    private async void Primary_Click(object sender, RoutedEventArgs e)
    {
        switch (_stage)
        {
            case Stage.Confirm:
                try
                {
                    // If starting throws, the stage stays Confirm, so the user can try again or
                    // cancel after reading the error in Info.
                    _proc = UninstallService.RunUninstaller(_app);
                    SetStage(Stage.Running);
                    _poll.Start();
                }
                catch (Exception ex)
                {
                    Info.Text = "Der Deinstaller ließ sich nicht starten: {0}".F(ex.Message);
                }
                break;
            case Stage.Running:
                // A manual scan lets the user go on even while the program still appears
                // installed.
                await Scan();
                break;
            case Stage.Review:
                await RemoveSelected();
                break;
            case Stage.Done:
                Close();
                break;
        }
    }

    /// <summary>
    /// In Review, closing means nothing is deleted. In Done with a backup, the click opens Explorer
    /// with the backup file selected and leaves the dialog open.
    /// </summary>
    private void Secondary_Click(object sender, RoutedEventArgs e)
    {
        if (_stage == Stage.Review) { Close(); return; }
        if (_stage == Stage.Done && _backup != null) { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + _backup + "\""); return; }
        Close();
    }

    /// <summary>
    /// Der Uninstaller ist oft ein eigener Prozess, der sich selbst aus dem Weg räumt –
    /// darum gilt als „fertig", wenn das Programm nicht mehr installiert ist. Ist nur der
    /// Uninstaller-Prozess weg, gibt es lediglich einen Hinweis.
    /// </summary>
    private async void PollUninstaller()
    {
        // Stops itself once the stage has moved on, for example after the user started the scan by
        // hand.
        if (_stage != Stage.Running) { _poll.Stop(); return; }
        if (!UninstallService.StillInstalled(_app))
        {
            _poll.Stop();
            await Task.Delay(1500);   // ein Moment, falls der Uninstaller noch aufräumt
            // Meanwhile the button may have scanned already, or the dialog closed.
            if (_stage == Stage.Running && IsLoaded) await Scan();
        }
        else if (_proc is { HasExited: true })
        {
            // Only a hint; the stage stays Running, so the user decides whether to scan anyway.
            FootNote.Text = "Das Deinstaller-Fenster ist zu, das Programm steht aber noch in der Liste. Abgebrochen? Du kannst trotzdem nach Resten suchen.".T();
        }
    }

    /// <summary>
    /// Stops the poll first, so a tick during the await cannot start a second scan. ScanLeftovers
    /// runs off the UI thread. The rows and their Changed handlers are then built back on the UI
    /// thread before the list is bound.
    /// </summary>
    private async Task Scan()
    {
        _poll.Stop();
        SetStage(Stage.Scanning);
        var found = await Task.Run(() => UninstallService.ScanLeftovers(_app));
        _rows = [.. found.Select(l => new LeftoverRow(l))];
        foreach (var r in _rows) r.Changed += UpdateReviewButton;
        LeftoverList.ItemsSource = _rows;

        if (_rows.Count == 0)
        {
            // With no leftovers, the dialog skips Review and goes straight to Done. Info is set
            // after SetStage, which does not write Info for Done.
            SetStage(Stage.Done);
            Info.Text = "Keine Reste gefunden – sauber deinstalliert.".T();
        }
        else
        {
            SetStage(Stage.Review);
            // The total in brackets sums all found rows, not only the preselected ones.
            Sub.Text = "{0} Reste gefunden ({1}). Sichere Treffer sind vorausgewählt.".F(_rows.Count, Format.Bytes(_rows.Sum(r => r.Leftover.Bytes)));
        }
    }

    private async Task RemoveSelected()
    {
        // The selection is copied before the background call, so checkbox clicks during removal do
        // not change what gets removed.
        var items = _rows.Where(r => r.Selected).Select(r => r.Leftover).ToList();
        // Blocks a second click while Remove runs; SetStage(Done) enables the button again.
        PrimaryButton.IsEnabled = false;
        var res = await Task.Run(() => UninstallService.Remove(items, _app.Name));
        _backup = res.BackupFile;
        SetStage(Stage.Done);
        // Builds the message from parts: removed count and size, then a failed count only if above
        // zero, then the backup hint only if a backup file exists.
        Info.Text = "{0} Reste entfernt ({1} in den Papierkorb).".F(res.Removed, Format.Bytes(res.Bytes))
                    + (res.Failed > 0 ? " {0} ließen sich nicht entfernen (in Benutzung oder geschützt).".F(res.Failed) : "")
                    + (_backup != null ? " Registry-Backup gespeichert – Doppelklick darauf stellt alles wieder her.".T() : "");
        MainWindow.ShowToast("{0} sauber entfernt.".F(_app.Name), ToastKind.Success);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Fades Dim from its current opacity to 0 over 160 ms and calls _close only when the fade
    /// completes, so the owner removes the overlay after the animation.
    /// </summary>
    private void Close()
    {
        _poll.Stop();
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(160));
        fade.Completed += (_, _) => _close();
        Dim.BeginAnimation(OpacityProperty, fade);
    }
}
