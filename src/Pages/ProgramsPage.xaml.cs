/*
 * Lists installed programs and, behind a tab switch, pending winget updates. Reload fetches the
 * apps off the UI thread and wraps each one in a Row. Apply then filters the rows by the search
 * text, sorts them by the checked sort option and rebinds List, and icons fill in afterwards.
 * Uninstalling runs through an overlay hosted by the main window, and the row is dropped once the
 * app is gone. Updates load when the tab is shown and no list exists yet, and RunUpdates upgrades
 * rows one at a time while _updating blocks a second run or a recheck.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PcOptimizer.Controls;
using PcOptimizer.Core;
using PcOptimizer.Services;

namespace PcOptimizer.Pages;

/// <summary>
/// Programme: erst das normale Deinstallieren (UninstallOverlay) und danach
/// aufräumen, dann Updates über winget – beides auf einer Seite per Umschalter.
/// </summary>
public partial class ProgramsPage
{
    /// <summary>
    /// Location is computed once in the constructor, so it reflects the disk at the time the list
    /// was loaded.
    /// </summary>
    public sealed class Row : Observable
    {
        public Row(InstalledApp a)
        {
            App = a;
            Location = FindLocation(a);
        }

        public InstalledApp App { get; }
        public string Name => App.Name;

        /// <summary>
        /// An empty name gives "?", and a name such as "zoom" gives "Z".
        /// </summary>
        public string Initial => App.Name.Length > 0 ? char.ToUpperInvariant(App.Name[0]).ToString() : "?";

        /// <summary>
        /// A size of zero or less shows a dash rather than a formatted byte count.
        /// </summary>
        public string SizeText => App.Bytes <= 0 ? "–" : Format.Bytes(App.Bytes);

        public string Detail
        {
            get
            {
                var parts = new[]
                {
                    App.Publisher,
                    App.Version.Length > 0 ? "v" + App.Version : "",
                    App.InstallDate is { } d ? Loc.F("installiert {0:dd.MM.yyyy}", d) : ""
                };
                // Empty parts are dropped so no separator dangles: publisher "X", version "2.1"
                // and no date give "X  ·  v2.1".
                return string.Join("  ·  ", parts.Where(s => s.Length > 0));
            }
        }

        /// <summary>Ordner der Anwendung, falls ermittelbar – Grundlage des Aufräumens.</summary>
        public string? Location { get; }
        public bool HasLocation => Location is not null;

        /// <summary>
        /// The InstallLocation is preferred when it exists, made absolute and stripped of a
        /// trailing backslash. Otherwise the icon's folder is used, but not under the Windows
        /// folder or inside Package Cache or Installer folders, so cleanup is not aimed at system
        /// or installer folders. Any exception from a malformed path yields null.
        /// </summary>
        static string? FindLocation(InstalledApp a)
        {
            try
            {
                var loc = a.InstallLocation;
                if (loc is not null && Directory.Exists(loc))
                    return Path.GetFullPath(loc).TrimEnd('\\');
                var icon = a.IconPath;
                if (icon is not null)
                {
                    var dir = Path.GetDirectoryName(Path.GetFullPath(icon));
                    var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                    // Appending a backslash lets a folder that ends in "\Installer" also match the
                    // "\Installer\" pattern.
                    if (dir is not null && !dir.StartsWith(windows, StringComparison.OrdinalIgnoreCase)
                        && !(dir + "\\").Contains("\\Package Cache\\", StringComparison.OrdinalIgnoreCase)
                        && !(dir + "\\").Contains("\\Installer\\", StringComparison.OrdinalIgnoreCase)
                        && Directory.Exists(dir))
                        return dir;
                }
            }
            catch { }
            return null;
        }

        ImageSource? _icon;
        public ImageSource? Icon { get => _icon; private set => Set(ref _icon, value); }

        /// <summary>
        /// IconPath is tried first, then a guessed executable. The work runs on the thread pool,
        /// and the assignment after the await raises the change notification.
        /// </summary>
        public async Task LoadIconAsync() =>
            Icon = await Task.Run(() => IconService.FromFile(App.IconPath, 48)
                                     ?? IconService.FromFile(IconService.GuessExe(App.InstallLocation, App.Name), 48));
    }

    /// <summary>
    /// Holds every row regardless of the filter; Apply derives the visible list from it, and an
    /// uninstall removes a row from it.
    /// </summary>
    List<Row> _all = new();

    public ProgramsPage()
    {
        InitializeComponent();
        // Loaded can fire again when the page is shown again, and the count check skips the reload
        // then. An empty result makes the next Loaded reload.
        Loaded += async (_, _) => { if (_all.Count == 0) await Reload(); };
    }

    public async Task Reload()
    {
        Loading.Visibility = Visibility.Visible;
        var apps = await Task.Run(UninstallService.Load);
        _all = apps.Select(a => new Row(a)).ToList();
        Loading.Visibility = Visibility.Collapsed;
        Apply();
        // Icons load one after another once the list is already shown, so the rows appear at once
        // and fill in their icons later. A copy is walked, because an uninstall can remove a row meanwhile.
        foreach (var r in _all.ToList()) await r.LoadIconAsync();
    }

    void Apply()
    {
        // Checked and TextChanged events raised during InitializeComponent can reach Apply before
        // List is assigned.
        if (List is null) return;
        IEnumerable<Row> q = _all;
        var s = Search.Text.Trim();
        if (s.Length > 0)
            q = q.Where(r => r.Name.Contains(s, StringComparison.CurrentCultureIgnoreCase)
                          || r.App.Publisher.Contains(s, StringComparison.CurrentCultureIgnoreCase));
        // Under newest-first, apps without an install date sort as DateTime.MinValue and so land
        // last. With neither option checked, rows are ordered by size, largest first.
        q = SortNew.IsChecked == true ? q.OrderByDescending(r => r.App.InstallDate ?? DateTime.MinValue)
          : SortName.IsChecked == true ? q.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
          : q.OrderByDescending(r => r.App.Bytes);
        List.ItemsSource = q.ToList();
        // The counter counts and sums all rows, not just the filtered ones.
        Counter.Text = Loc.F("{0} Programme · {1}", _all.Count, Format.Bytes(_all.Sum(r => r.App.Bytes)));
    }

    void Sort_Changed(object sender, RoutedEventArgs e)
    {
        Fx.ResetStagger();
        Apply();
    }
    void Search_Changed(object sender, TextChangedEventArgs e) => Apply();

    /// <summary>Snapshot-Modus: den obersten Eintrag der aktuellen Auswahl öffnen.</summary>
    public bool OpenFirstForSnapshot()
    {
        // Takes the first row in the displayed, filtered and sorted order. The overlay gets no
        // completion callback, so the list is not updated afterwards.
        if (List.Items.Count == 0 || List.Items[0] is not Row row) return false;
        if (Application.Current.MainWindow is not MainWindow main) return false;
        main.ShowOverlay(done => new UninstallOverlay(row.App, done), null);
        return true;
    }

    void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // The folder is quoted so paths with spaces reach explorer as one argument.
        if (sender is Button b && b.Tag is Row r && r.Location is { } dir)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
    }

    // ----- Updates via winget --------------------------------------------

    public sealed class UpdateRow : Observable
    {
        bool _busy, _done;
        string _status = "", _brushKey = "Muted";

        public UpdateRow(AppUpdate u) => Item = u;
        public AppUpdate Item { get; }
        public string Name => Item.Name;
        public string Id => Item.Id;
        public string Version => Unknown ? Loc.T("unbekannt") : Item.Version;
        public string Available => Item.Available;
        /// <summary>winget zeigt bei manchen Paketen (VPN-Clients) keine Versionsnummer.</summary>
        public bool Unknown => Item.Version.Length == 0 || Item.Version.StartsWith('<')
                               || Item.Version.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
                               || Item.Version.Equals("Unbekannt", StringComparison.OrdinalIgnoreCase);
        public string Status { get => _status; private set => Set(ref _status, value); }
        /// <summary>
        /// Looked up by resource key on every read; SetState raises the change itself because the
        /// value is computed.
        /// </summary>
        public Brush StatusBrush => (Brush)Application.Current.FindResource(_brushKey);
        /// <summary>
        /// The button stays hidden while a row is busy or done. A failed row ends with done false,
        /// so it gets its button back for a retry.
        /// </summary>
        public Visibility ShowButton => _busy || _done ? Visibility.Collapsed : Visibility.Visible;
        public bool Done => _done;

        public void SetState(string text, string brushKey, bool busy, bool done)
        {
            _brushKey = brushKey; _busy = busy; _done = done;
            Status = text;
            Raise(nameof(StatusBrush));
            Raise(nameof(ShowButton));
        }
    }

    List<UpdateRow>? _updates;
    bool _updating;

    /// <summary>Von außen aufrufen, damit das Tray-Menü direkt in die Update-Ansicht führt.</summary>
    public void ShowUpdatesTab() => TabUpdates.IsChecked = true;

    async void MainTab_Changed(object sender, RoutedEventArgs e)
    {
        // The Checked event also fires during InitializeComponent, before the panels exist.
        if (UpdatesPanel == null) return;               // erste Initialisierung
        var upd = TabUpdates.IsChecked == true;
        UpdatesPanel.Visibility = upd ? Visibility.Visible : Visibility.Collapsed;
        InstalledPanel.Visibility = upd ? Visibility.Collapsed : Visibility.Visible;
        PageSubText.Text = Loc.T(upd
            ? "Hält deine Programme aktuell – über winget, Microsofts offiziellen Paketmanager. Updates laufen still im Hintergrund."
            : "Deinstallieren ohne Reste: erst der normale Deinstaller, dann sucht Nyra nach übrig gebliebenen Ordnern und Registry-Einträgen.");
        if (upd && _updates == null) await LoadUpdates();
    }

    async Task LoadUpdates()
    {
        UpdateAllButton.IsEnabled = RecheckButton.IsEnabled = false;
        UpdateList.ItemsSource = null;
        UpdatesInfo.Visibility = Visibility.Visible;
        UpdatesCounter.Text = "…";

        if (!WingetService.IsAvailable)
        {
            UpdatesInfo.Text = Loc.T("winget ist auf diesem PC nicht installiert (App-Installer aus dem Microsoft Store).");
            // Returns with both buttons disabled and _updates still null, so showing the tab again
            // retries the check.
            return;
        }
        UpdatesInfo.Text = Loc.T("Suche Updates über winget …");
        var list = await Task.Run(WingetService.ListUpdates);
        _updates = list.Select(u => new UpdateRow(u)).ToList();
        Fx.ResetStagger();
        UpdateList.ItemsSource = _updates;
        UpdatesCounter.Text = Loc.F("{0} verfügbar", _updates.Count);
        // Unknown rows get a hint but keep their own button, so they can still be updated one by
        // one.
        foreach (var u in _updates.Where(u => u.Unknown))
            u.SetState(Loc.T("Version unbekannt – einzeln prüfen"), "Faint", false, false);
        // The "all current" text is set every time but only shown when the list is empty.
        UpdatesInfo.Visibility = _updates.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdatesInfo.Text = Loc.T("Alles aktuell – keine Updates verfügbar.");
        UpdateAllButton.IsEnabled = _updates.Any(u => !u.Unknown);
        RecheckButton.IsEnabled = true;
    }

    async void Recheck_Click(object sender, RoutedEventArgs e)
    {
        if (_updating) return;
        // Clearing _updates makes LoadUpdates rebuild the rows from a fresh winget query.
        _updates = null;
        await LoadUpdates();
    }

    async void UpdateOne_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a batch runs, so only one upgrade runs at a time.
        if ((sender as FrameworkElement)?.Tag is not UpdateRow r || _updating) return;
        await RunUpdates(new List<UpdateRow> { r });
    }

    async void UpdateAll_Click(object sender, RoutedEventArgs e)
    {
        if (_updates == null || _updating) return;
        await RunUpdates(_updates.Where(u => !u.Done && !u.Unknown).ToList());
    }

    async Task RunUpdates(List<UpdateRow> rows)
    {
        _updating = true;
        UpdateAllButton.IsEnabled = RecheckButton.IsEnabled = false;
        int ok = 0, failed = 0;
        // Every row in the batch shows as waiting first, then the rows are upgraded strictly in
        // sequence.
        foreach (var r in rows) r.SetState(Loc.T("wartet …"), "Muted", true, false);
        foreach (var r in rows)
        {
            r.SetState(Loc.T("wird aktualisiert …"), "AccentBright", true, false);
            // Upgrade runs on the thread pool; the state changes after the await happen back on
            // the UI context.
            var (success, err) = await Task.Run(() => WingetService.Upgrade(r.Item));
            if (success) { ok++; r.SetState("✓ " + Loc.T("aktuell"), "Good", false, true); }
            else { failed++; r.SetState("✗ " + (err.Length > 0 ? err : Loc.T("fehlgeschlagen")), "Bad", false, false); }
        }
        _updating = false;
        // Update all re-enables only if eligible rows remain: after 3 successes and 1 failure it
        // stays enabled for the failed row.
        UpdateAllButton.IsEnabled = _updates?.Any(u => !u.Done && !u.Unknown) == true;
        RecheckButton.IsEnabled = true;
        // Any failure switches the toast to a warning that shows both counts.
        MainWindow.ShowToast(failed == 0
            ? Loc.F("{0} Programme aktualisiert.", ok)
            : Loc.F("{0} aktualisiert, {1} fehlgeschlagen (läuft das Programm gerade?).", ok, failed),
            failed == 0 ? ToastKind.Success : ToastKind.Warning);
    }

    void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not Row row) return;
        if (Application.Current.MainWindow is not MainWindow main) return;
        // The callback runs after the overlay closes and asks again whether the app is installed,
        // so a cancelled or failed uninstall keeps its row.
        main.ShowOverlay(done => new UninstallOverlay(row.App, done), async () =>
        {
            // Abgeschlossen? Dann verschwindet das Programm aus der Liste.
            if (!UninstallService.StillInstalled(row.App))
            {
                _all.Remove(row);
                Apply();
            }
            await Task.CompletedTask;
        });
    }
}
