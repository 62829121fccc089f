/*
 * Builds a settings page with one tab per tweak category, where each tab lists tweak switches,
 * one-off quick actions, a removal list for preinstalled apps (Windows tab) and a latency test
 * (network tab). On load, Reload wraps every tweak in a Row, reads all their states in parallel
 * off the UI thread, then checks the first tab, whose Checked handler calls ShowTab. ShowTab
 * filters the shared _rows list by the current category and shows or hides the extra panels, and
 * UpdateSummary recounts active rows after every toggle or revert. Slow operations run awaited
 * while their button is disabled, and each result or error is reported as a MainWindow toast.
 */
using System.Windows;
using System.Windows.Controls;
using PcOptimizer.Controls;
using PcOptimizer.Core;
using PcOptimizer.Services;

namespace PcOptimizer.Pages;

public partial class TweaksPage : UserControl
{
    /// <summary>
    /// One Row per tweak across all categories. Each tab shows a filtered copy of this list, so a
    /// state change made through any Row is visible on every tab.
    /// </summary>
    private List<Row> _rows = new();
    /// <summary>
    /// Stays null until LoadApps succeeds, and ShowTab uses null to mean the app list still has to
    /// be loaded.
    /// </summary>
    private List<AppRow>? _apps;
    private readonly List<RadioButton> _tabs = new();
    /// <summary>
    /// False only before the first Reload finishes. It decides whether Reload builds new rows and
    /// checks the first tab, or reuses the rows and redraws the current tab.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Starts at the first category, so the first ShowTab call sees no category change and relies
    /// on the null ItemsSource check instead. This and _tabs[0] in Reload both need at least one
    /// category in Cats.
    /// </summary>
    private string _current = Cats[0];

    /// <summary>
    /// Categories without an entry here get the default glyph that ShowTab passes to
    /// GetValueOrDefault.
    /// </summary>
    private static readonly Dictionary<string, string> Icons = new()
    {
        ["Gaming"] = "\uE7FC",
        ["Grafik"] = "\uE7F4",
        ["Netzwerk"] = "\uE968",
        ["Windows"] = "\uE770",
        ["Speicher"] = "\uEDA2",
        ["Privatsphäre"] = "\uE72E",
        ["Experte"] = "\uE7BA",
        ["Updates"] = "\uE895",
        ["Oberfläche"] = "\uE771"
    };

    /// <summary>
    /// Cats reads this dictionary, and static initializers run in textual order, so this
    /// declaration must stay above Cats. Only categories listed here show the actions panel.
    /// </summary>
    private static readonly Dictionary<string, QuickAction[]> Actions = new()
    {
        ["Gaming"] = new[]
        {
            new QuickAction
            {
                // Loc.T runs once, during static initialization, so these texts are fixed in
                // whatever language Loc returns the first time the page class is used.
                Title = Loc.T("Standby-Arbeitsspeicher leeren"),
                Description = Loc.T("Gibt zwischengespeicherten RAM frei – hilft gegen Ruckler in Spielen, die viel nachladen (wie ISLC)."),
                ButtonText = Loc.T("Leeren"),
                Run = TweakService.PurgeStandby,
                NeedsAdmin = true
            }
        },
        ["Grafik"] = new[]
        {
            new QuickAction
            {
                Title = Loc.T("Bildwiederholrate auf Maximum"),
                Description = Loc.T("Prüft alle Bildschirme und stellt sie auf die höchste Hz-Zahl – z. B. 144 statt 60 Hz. Häufigster Fehler bei Gaming-PCs."),
                ButtonText = Loc.T("Prüfen"),
                Run = FixRefreshRates
            }
        },
        ["Netzwerk"] = new[]
        {
            new QuickAction
            {
                Title = Loc.T("DNS-Cache leeren"),
                Description = Loc.T("Hilft, wenn eine Seite oder ein Spielserver plötzlich nicht mehr erreichbar ist."),
                ButtonText = Loc.T("Leeren"),
                Run = TweakService.FlushDns
            }
        },
        ["Windows"] = new[]
        {
            new QuickAction
            {
                // The same restart action also appears under the interface category, with its own
                // description.
                Title = Loc.T("Explorer neu starten"),
                Description = Loc.T("Übernimmt Änderungen am Kontextmenü und an der Taskleiste sofort. Taskleiste verschwindet kurz."),
                ButtonText = Loc.T("Neu starten"),
                Run = TweakService.RestartExplorer
            }
        },
        ["Oberfläche"] = new[]
        {
            new QuickAction
            {
                Title = Loc.T("Explorer neu starten"),
                Description = Loc.T("Übernimmt Änderungen an Taskleiste, Startmenü und Explorer sofort. Taskleiste verschwindet kurz."),
                ButtonText = Loc.T("Neu starten"),
                Run = TweakService.RestartExplorer
            }
        }
    };

    // Nur Kategorien, die Tweaks oder Schnellaktionen haben – in der Reihenfolge aus TweakService.
    private static readonly string[] Cats = TweakService.Categories
        .Where(c => TweakService.All.Any(t => t.Category == c) || Actions.ContainsKey(c))
        .ToArray();

    public TweaksPage()
    {
        InitializeComponent();
        // Creating a restore point needs elevation, so the button starts disabled for a normal
        // user and the tooltip explains why.
        RestorePointButton.IsEnabled = Admin.IsElevated;
        if (!Admin.IsElevated) RestorePointButton.ToolTip = Loc.T("Braucht Admin-Rechte");

        foreach (var cat in Cats)
        {
            var rb = new RadioButton
            {
                Style = (Style)FindResource("Tab"),
                Content = cat,
                Tag = cat,
                GroupName = "tweakTabs"                // eigene Gruppe, nicht die der Seite
            };
            // Checked fires only when a button changes from unchecked to checked, so re-selecting
            // the current tab does nothing. Reload therefore calls ShowTab directly to redraw.
            rb.Checked += (_, _) => ShowTab((string)rb.Tag);
            _tabs.Add(rb);
            TabBar.Children.Add(rb);
        }

        // Status is read in Loaded rather than here. Loaded can fire again when the page is
        // re-attached, and then Reload reuses the existing rows.
        Loaded += async (_, _) => await Reload();
    }

    /// <summary>
    /// Returns the toast text. For example, a 60 Hz monitor that supports 144 Hz, next to one
    /// already at its maximum, gives one SetMaxRefresh call and a single "Umgestellt" entry. If no
    /// monitor is below its maximum, it changes nothing and lists every monitor's current rate.
    /// </summary>
    private static string FixRefreshRates()
    {
        var all = DisplayService.Monitors();
        var low = all.Where(m => m.IsBelowMax).ToList();
        if (low.Count == 0)
            return Loc.T("Alles bestens: ") + string.Join(", ", all.Select(m => Loc.F("{0} läuft mit {1} Hz", m.Name, m.CurrentHz)));
        foreach (var m in low) DisplayService.SetMaxRefresh(m);
        return Loc.T("Umgestellt: ") + string.Join(", ", low.Select(m => $"{m.Name} {m.CurrentHz} → {m.MaxHz} Hz"));
    }

    /// <summary>
    /// Die Reiter, die auf dieser Seite angezeigt werden.
    /// </summary>
    public IReadOnlyList<string> TabNames => Cats;

    /// <summary>
    /// The index follows the order of Cats and TabNames. Checking the button triggers ShowTab
    /// through the Checked handler, and an index out of range throws.
    /// </summary>
    public void SelectTab(int i) => _tabs[i].IsChecked = true;

    private async Task Reload()
    {
        // Erst die Liste mit Status aufbauen, dann einmal anzeigen – sonst ruckelt
        // das Scrollen, wenn nach und nach Zeilen dazukommen.
        var rows = _loaded ? _rows : TweakService.All.Select(t => new Row(t)).ToList();
        // Every tweak's state is read concurrently on the thread pool, and the page waits for all
        // of them to finish before anything is shown.
        await Task.Run(() => Parallel.ForEach(rows, r => r.Refresh()));
        // On the first load the new list becomes visible only after every row has been refreshed.
        _rows = rows;
        if (!_loaded)
        {
            _loaded = true;
            // Checking tab 0 fires its Checked handler, which calls ShowTab for the first
            // category.
            _tabs[0].IsChecked = true;                 // Setzt den ersten Tab an und zeigt ihn
        }
        else ShowTab(_current);
        UpdateSummary();
    }

    private void ShowTab(string cat)
    {
        bool changed = cat != _current;
        _current = cat;
        // The reset runs only when the category actually changes or the list has never been
        // filled, so a Reload of the same tab skips it.
        if (changed || TweakList.ItemsSource == null) Fx.ResetStagger();

        var items = _rows.Where(r => r.Tweak.Category == cat).ToList();
        TabIcon.Text = Icons.GetValueOrDefault(cat, "\uE713");
        TabTitle.Text = Loc.T(cat);
        // For example, 2 active rows out of 5 in this category show as "2 / 5 aktiv".
        TabCounter.Text = Loc.F("{0} / {1} aktiv", items.Count(r => r.IsActive), items.Count);
        TweakList.ItemsSource = items;

        if (!Actions.TryGetValue(cat, out var acts))
            ActionsPanel.Visibility = Visibility.Collapsed;
        else
        {
            ActionsPanel.Visibility = Visibility.Visible;
            ActionList.ItemsSource = acts;
        }

        AppsPanel.Visibility = cat == "Windows" ? Visibility.Visible : Visibility.Collapsed;
        PingPanel.Visibility = cat == "Netzwerk" ? Visibility.Visible : Visibility.Collapsed;
        // The returned task is discarded. LoadApps catches its own exceptions, so no error escapes
        // from it.
        if (cat == "Windows" && _apps == null) _ = LoadApps();

        Scroller.ScrollToTop();
    }

    private void UpdateSummary()
    {
        // This count covers all categories, while the tab counter below counts only the current
        // one.
        int on = _rows.Count(r => r.IsActive);
        Summary.Text = Loc.F("{0} von {1} Tweaks aktiv. Jeder Schalter sichert vorher den alten Wert, " +
            "Ausschalten stellt genau diesen wieder her.", on, _rows.Count);
        // Enabled as soon as any row has a saved value that it can restore.
        RestoreAllButton.IsEnabled = _rows.Any(r => r.CanRevert);

        var items = _rows.Where(r => r.Tweak.Category == _current).ToList();
        TabCounter.Text = Loc.F("{0} / {1} aktiv", items.Count(r => r.IsActive), items.Count);
    }

    /// <summary>
    /// The direction comes from the row's cached state, not from the checkbox. After the work, the
    /// checkbox is set from the re-read state, so a failed apply puts the check mark back.
    /// </summary>
    private async void Toggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { Tag: Row row } cb) return;
        bool enable = !row.IsActive;
        cb.IsEnabled = false;
        try
        {
            // Apply or Revert runs off the UI thread while the checkbox is disabled, which blocks
            // double clicks.
            await Task.Run(() => { if (enable) TweakService.Apply(row.Tweak); else TweakService.Revert(row.Tweak); });
            string msg = Loc.F(enable ? "„{0}“ aktiviert." : "„{0}“ zurückgesetzt.", row.Title);
            if (row.NeedsReboot) msg += Loc.T(" Wirkt nach einem Neustart.");
            MainWindow.ShowToast(msg, ToastKind.Success);
        }
        catch (Exception ex) { MainWindow.ShowToast("„" + row.Title + "“: " + Loc.T(ex.Message), ToastKind.Error); }

        // Runs whether the operation succeeded or threw, so the switch always shows the tweak's
        // real state afterwards.
        await Task.Run(row.Refresh);
        cb.IsChecked = row.IsActive;
        // Stays disabled if the row needs admin rights that the process lacks, or if it now counts
        // as WasAlreadyOn.
        cb.IsEnabled = row.CanToggle;
        UpdateSummary();
    }

    private async void Action_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: QuickAction act } btn) return;
        btn.IsEnabled = false;
        // Run returns the text of the success toast. Any exception it throws becomes an error
        // toast, and the button is re-enabled in both cases.
        try { MainWindow.ShowToast(await Task.Run(act.Run), ToastKind.Success); }
        catch (Exception ex) { MainWindow.ShowToast(act.Title + ": " + Loc.T(ex.Message), ToastKind.Error); }
        btn.IsEnabled = true;
    }

    private async void Ping_Click(object sender, RoutedEventArgs e)
    {
        PingButton.IsEnabled = false;
        // Each click builds fresh rows, so older results are dropped and each row shows "…" until
        // its Result is set.
        var rows = PingService.Targets.Select(t => new PingRow(t)).ToList();
        Fx.ResetStagger();
        PingList.ItemsSource = rows;
        try
        {
            // Targets are measured one after another. An exception stops the loop, and the
            // remaining rows keep their placeholder.
            foreach (var row in rows)
            {
                row.Result = await PingService.MeasureAsync(row.Target, 5);
            }
        }
        catch (Exception ex) { MainWindow.ShowToast(ex.Message, ToastKind.Error); }
        PingButton.IsEnabled = true;
    }

    private async Task LoadApps()
    {
        AppsCounter.Text = "…";
        try
        {
            // The app scan runs off the UI thread, and _apps is assigned only after it succeeds.
            var found = await Task.Run(AppxService.Load);
            _apps = found.Select(a => new AppRow { App = a }).ToList();
            AppList.ItemsSource = _apps;
            AppsCounter.Text = Loc.F("{0} gefunden", _apps.Count);
            if (_apps.Count == 0) AppsHint.Text = Loc.T("Keine der bekannten vorinstallierten Apps gefunden – schon aufgeräumt.");
        }
        // _apps stays null, so the next visit to the tab tries again.
        catch (Exception ex) { AppsCounter.Text = ""; MainWindow.ShowToast(ex.Message, ToastKind.Error); }
    }

    /// <summary>
    /// Removal takes two clicks. The first click arms only this row, and a second click on the
    /// armed row removes the app.
    /// </summary>
    private async void RemoveApp_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AppRow row } btn || _apps == null) return;
        if (!row.Confirm)
        {
            foreach (var a in _apps) a.Confirm = false;   // Erst alle anderen zurücknehmen
            row.Confirm = true;
            return;
        }
        btn.IsEnabled = false;
        try
        {
            await Task.Run(() => AppxService.Remove(row.App));
            _apps.Remove(row);
            // List<T> raises no collection-change events, so the source is cleared and set again
            // to make the view show the removed entry.
            AppList.ItemsSource = null;
            AppList.ItemsSource = _apps;
            AppsCounter.Text = Loc.F("{0} gefunden", _apps.Count);
            MainWindow.ShowToast(Loc.F("{0} entfernt.", row.Name), ToastKind.Success);
        }
        catch (Exception ex)
        {
            // Disarming and re-enabling the button lets the user retry with the same two-click
            // flow.
            row.Confirm = false;
            btn.IsEnabled = true;
            MainWindow.ShowToast(row.App.FriendlyName + ": " + ex.Message, ToastKind.Error);
        }
    }

    private async void RevertAll_Click(object sender, RoutedEventArgs e)
    {
        // Admin-Tweaks ohne Admin-Rechte auslassen – gleiche Regel wie beim Einzel-Schalter.
        var todo = _rows.Where(r => r.CanRevert && !(r.NeedsAdmin && !Admin.IsElevated)).ToList();
        // Reverts run one at a time. A failure is recorded and the loop moves on to the next
        // tweak.
        int ok = 0;
        var errors = new List<string>();
        foreach (var r in todo)
        {
            try { await Task.Run(() => TweakService.Revert(r.Tweak)); ok++; }
            catch (Exception ex) { errors.Add(r.Title + ": " + Loc.T(ex.Message)); }
            // Each row is re-read even after a failed revert, so the counts reflect what actually
            // changed.
            await Task.Run(r.Refresh);
        }
        // Die Einzelschalter sehen, ob sie ein Rücksetzen mitbekommen haben.
        ShowTab(_current);
        UpdateSummary();
        // Only the first error is quoted. For example, 3 successes and 2 failures produce "3
        // zurückgesetzt, 2 fehlgeschlagen – " followed by the first message.
        if (errors.Count == 0)
            MainWindow.ShowToast(Loc.F("{0} Tweaks auf den Originalzustand zurückgesetzt.", ok), ToastKind.Success);
        else
            MainWindow.ShowToast(Loc.F("{0} zurückgesetzt, {1} fehlgeschlagen – {2}", ok, errors.Count, errors[0]), ToastKind.Error);
    }

    private async void RestorePoint_Click(object sender, RoutedEventArgs e)
    {
        RestorePointButton.IsEnabled = false;
        MainWindow.ShowToast("Wiederherstellungspunkt wird erstellt … (kann ein paar Sekunden dauern)", ToastKind.Info);
        try
        {
            // Runs off the UI thread while the button is disabled. The button is re-enabled after
            // both success and failure.
            await Task.Run(TweakService.CreateRestorePoint);
            MainWindow.ShowToast("Wiederherstellungspunkt erstellt. Hinweis: Windows legt höchstens einen pro 24 Stunden an.", ToastKind.Success);
        }
        catch (Exception ex) { MainWindow.ShowToast(ex.Message, ToastKind.Error); }
        RestorePointButton.IsEnabled = true;
    }

    /// <summary>
    /// Holds cached state for one tweak. IsActive, CanRevert and InfoText change only through
    /// Refresh, so reading them never touches the system.
    /// </summary>
    public sealed class Row : Observable
    {
        public Row(Tweak t) => Tweak = t;
        public Tweak Tweak { get; }

        public string Title => Loc.T(Tweak.Title);
        public string Description => Loc.T(Tweak.Description);
        public string? Warning => Tweak.Warning == null ? null : Loc.T(Tweak.Warning);
        public bool HasWarning => Tweak.Warning != null;
        public bool NeedsAdmin => Tweak.NeedsAdmin;
        public bool NeedsReboot => Tweak.NeedsReboot;
        public bool IsActive { get; private set; }
        public bool CanRevert { get; private set; }
        public string? InfoText { get; private set; }
        public bool HasInfo => !string.IsNullOrEmpty(InfoText);

        /// <summary>
        /// Eine Option, die laut Registry schon vor Nyra aktiv war: Ausschalten würde
        /// den alten Wert (auch „aus") wiederherstellen, also schalten wir sie nicht an.
        /// </summary>
        public bool WasAlreadyOn => IsActive && !CanRevert;

        /// <summary>
        /// For example, a tweak that needs admin rights in a non-elevated process, or one that is
        /// active with no saved value, gives false.
        /// </summary>
        public bool CanToggle => (!NeedsAdmin || Admin.IsElevated) && !WasAlreadyOn;

        public void Refresh()
        {
            // Any exception while reading the state counts as inactive and not revertible, which
            // keeps the switch in a defined state.
            try { IsActive = Tweak.IsActive; CanRevert = Tweak.CanRevert; }
            catch { IsActive = false; CanRevert = false; }
            // Info is optional. If its delegate throws, InfoText becomes null and HasInfo turns
            // false.
            try { InfoText = Loc.T(Tweak.Info?.Invoke()); } catch { InfoText = null; }
            // Passing an empty name asks for all of this row's bindings to refresh at once, by the
            // usual WPF convention.
            Raise(string.Empty);
        }
    }

    public sealed class QuickAction : Observable
    {
        public required string Title { get; init; }
        public required string Description { get; init; }
        public required string ButtonText { get; init; }
        public required Func<string> Run { get; init; }
        public bool NeedsAdmin { get; init; }
        /// <summary>
        /// True unless the action needs admin rights and the process is not elevated.
        /// </summary>
        public bool CanRun => !NeedsAdmin || Admin.IsElevated;
    }

    public sealed class AppRow : Observable
    {
        private bool _confirm;
        public required BloatApp App { get; init; }
        /// <summary>
        /// Only ButtonText is raised, because it is the one property derived from the flag.
        /// </summary>
        public bool Confirm { get { return _confirm; } set { _confirm = value; Raise(nameof(ButtonText)); } }
        public string ButtonText => Loc.T(_confirm ? "Sicher?" : "Entfernen");
        public string Name => Loc.T(App.FriendlyName);
        public string Note => Loc.T(App.Note);
    }

    public sealed class PingRow : Observable
    {
        private PingResult? _result;
        public PingRow(PingTarget t) => Target = t;
        public PingTarget Target { get; }
        public string Name => Loc.T(Target.Name);
        public string Group => Loc.T(Target.Group);

        /// <summary>
        /// Every display property below is derived from the result, so one notification with an
        /// empty name updates them all.
        /// </summary>
        public PingResult? Result { get { return _result; } set { _result = value; Raise(string.Empty); } }
        /// <summary>
        /// A missing result or missing median gives an empty bar. Values above 200 ms are capped,
        /// so 250 ms shows as a full bar.
        /// </summary>
        public double Bar => Math.Min(_result?.MedianMs ?? 0, 200);          // 200 ms = volle Leiste
        /// <summary>
        /// Three states: "…" before a result arrives, "keine Antwort" when there is a result but no
        /// median, and otherwise the rounded median.
        /// </summary>
        public string MsText => _result == null ? "…" : _result.MedianMs is double ms ? $"{ms:0} ms" : Loc.T("keine Antwort");
        /// <summary>
        /// Shown only for a successful result. The lost-packet part is added only when at least one
        /// packet was lost.
        /// </summary>
        public string Extra => _result is { Ok: true } ? Loc.F("Jitter {0:0.#} ms", _result.JitterMs) + (_result.Lost > 0 ? Loc.F(" · {0} verloren", _result.Lost) : "") : "";

        /// <summary>
        /// The thresholds pick the colour: 35 ms gives Good, 60 ms Warn and 120 ms Bad, and no
        /// median gives Faint.
        /// </summary>
        public System.Windows.Media.Brush Brush => (System.Windows.Media.Brush)Application.Current.FindResource(
            _result?.MedianMs is double ms ? (ms < 40 ? "Good" : ms < 90 ? "Warn" : "Bad") : "Faint");
    }
}
