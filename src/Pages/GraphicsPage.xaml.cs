/*
 * Reads and changes a fixed set of graphics-driver profile settings, either for one game
 * executable or globally. BuildDefs describes the settings once, and the constructor turns each
 * description into an observable SettingRow bound to the game list or the global list. A row
 * raises Changed only when the user picks an option, and that leads to ApplyAsync, which writes
 * through NvidiaProfiles and then reloads the rows from the driver. On first load, InitAsync
 * caches the driver defaults, fills the game list and loads the global values and the driver
 * status. When the driver API is unsupported, the constructor shows a vendor hint panel instead
 * and wires nothing else.
 */
using PcOptimizer.Core;
using PcOptimizer.Services;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PcOptimizer.Pages;

/// <summary>
/// Grafikkarte: die NVIDIA-Treibereinstellungen pro Spiel und global – die, die wirklich FPS
/// bringen (Bildrate-Limit, niedrige Latenz, maximale Leistung).
/// </summary>
public partial class GraphicsPage : UserControl
{
    /// <summary>Ein schaltbarer NVIDIA-Wert.</summary>
    public sealed record Opt(string Label, uint? Value)
    {
        /// <summary>
        /// The ComboBox shows this text. A null Value stands for the "default" entry, which resets
        /// the setting instead of writing a value.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>Eine Einstell-Zeile: welche Einstellung und welche Optionen es dazu gibt.</summary>
    internal sealed record Def(
        uint Id, string Title, string Description, (string Label, uint Value)[] Values,
        bool GlobalOnly = false);

    /// <summary>
    /// Holds one setting's drop-down. Show fills it from a driver value, and a user pick is
    /// reported through Changed.
    /// </summary>
    public sealed class SettingRow : Observable
    {
        private Opt? _selected;
        /// <summary>
        /// This is true while Show replaces the options, so that a selection made in code is not
        /// taken for a user change.
        /// </summary>
        private bool _loading;
        private bool _custom;
        private bool _busy;

        public ObservableCollection<Opt> Options { get; } = new();

        internal SettingRow(Def d) => Def = d;

        internal Def Def { get; }
        public string Title => Loc.T(Def.Title);
        public string Description => Loc.T(Def.Description);

        public Opt? Selected
        {
            get => _selected;
            set
            {
                // Set returning false means the value did not change, so re-picking the same
                // option writes nothing.
                if (!Set(ref _selected, value)) return;
                if (_loading || value is null) return;   // Laden / im Code ersetzen ist nicht der Mensch
                Changed?.Invoke(this, value);
            }
        }

        public bool IsCustom { get => _custom; private set => Set(ref _custom, value); }
        /// <summary>
        /// IsIdle is computed from _busy, so it has to be raised by hand whenever IsBusy changes.
        /// </summary>
        public bool IsBusy { get => _busy; set { Set(ref _busy, value); Raise(nameof(IsIdle)); } }
        public bool IsIdle => !_busy;

        public event Action<SettingRow, Opt>? Changed;

        /// <summary>Die aktuelle NVIDIA-Einstellung hineinladen.</summary>
        internal void Show(NvValue v, bool global, uint driverDefault)
        {
            // The setter checks _loading, so it must be set before Selected is assigned below, and
            // the finally block clears it even if building the options throws.
            _loading = true;
            try
            {
                // Abweichung: ein selbst gesetzter, nicht vordefinierter Wert im eigenen Profil
                bool custom = v.Location == NvLocation.Current && !v.IsPredefined && v.Value is not null;
                // If the profile holds no value, the driver default counts as current, so the
                // default entry can show what the driver will actually use.
                var current = v.Value ?? driverDefault;

                // In the global view the default entry names the driver default. In a game view it
                // reads "from global" when the game has its own value, and otherwise names the
                // effective value.
                string defLabel = global
                    ? Loc.F("Treiber-Standard · {0}", LabelFor(custom ? driverDefault : current))
                    : custom ? Loc.T("Standard (NVIDIA / global)") : Loc.F("Standard · {0}", LabelFor(current));

                // The options are rebuilt on every load because the default entry's label depends
                // on the current value.
                Options.Clear();
                var def = new Opt(defLabel, null);
                Options.Add(def);
                foreach (var (label, value) in Def.Values)
                    Options.Add(new Opt(label, value));

                // Steht ein Wert im Profil, der kein Auswahlpunkt ist (z. B. die aktuelle FPS oder
                // ein Wert aus einem anderen Treiber), wird er ehrlich angezeigt statt falsch
                // abgebildet.
                var shown = def;
                if (custom)
                {
                    // Example: a game profile with FPS limit 57 has no matching choice, so
                    // existing is null and a new "57 FPS" option is appended and selected. A
                    // custom 60 reuses the existing "60 FPS" entry instead.
                    var existing = Options.FirstOrDefault(o => o.Value == v.Value);
                    shown = existing ?? new Opt(LabelFor(v.Value!.Value), v.Value);
                    // Opt is a record, so Contains compares by label and value, and an entry that
                    // is already listed is not added twice.
                    if (!Options.Contains(shown)) Options.Add(shown);
                }
                _selected = null;                    // Raise im Setter, sonst zeichnet die
                Selected = shown;                    // ComboBox die alte Wahl nicht neu
                IsCustom = custom;
            }
            finally
            {
                _loading = false;
            }

            // A tuple array's FirstOrDefault yields a default tuple with a null Label when nothing
            // matches. The fallback then gives "Aus" or "N FPS" for the FPS limit and hexadecimal
            // text for every other setting, e.g. 3 becomes "0x3".
            string LabelFor(uint x)
                => Def.Values.FirstOrDefault(o => o.Value == x).Label
                   ?? (Def.Id == FpsLimit ? (x == 0 ? Loc.T("Aus") : Loc.F("{0} FPS", x))
                   : "0x" + x.ToString("X"));
        }
    }

    /// <summary>
    /// These are the driver setting IDs passed to NvidiaProfiles. Def.Id and Optimize_Click use
    /// them.
    /// </summary>
    private const uint FpsLimit = 0x10835002;     // Bildrate-Maximum
    private const uint LowLatency = 0x007BA09E;   // Modus für niedrige Latenz
    private const uint VSync = 0x00A879CF;        // Vertikale Synchronisierung
    private const uint Power = 0x1057EB71;        // Energieverwaltungsmodus
    private const uint Texture = 0x00CE2691;      // Texturfilterung – Qualität
    private const uint Threaded = 0x20C1221E;     // Threaded-Optimierung (OpenGL)
    private const uint ShaderCache = 0x00AC8497;  // Shader-Cache

    /// <summary>
    /// Alle NVIDIA-Profileinstellungen, die die Seite anbietet, jeweils mit ihren Auswahlpunkten.
    /// </summary>
    private static List<Def> BuildDefs()
    {
        // Geläufige Bildraten plus eine knapp unter der höchsten Monitor-Hz, ohne Doppelte;
        // „Aus" immer dabei
        var fpsValues = new List<uint> { 30, 60, 75, 90, 120, 141, 144, 160, 162, 165, 200, 237,
                                         240, 357, 360 };
        // maxHz stays 0 when no monitor is found or the query throws, and then no extra rate is
        // offered.
        int maxHz = 0;
        try { maxHz = DisplayService.Monitors().Select(m => m.MaxHz).DefaultIfEmpty(0).Max(); }
        catch { /* Anzeigeinfos sind Zusatz */ }
        // Example: at 165 Hz, sync is 162, which is already in the list, so nothing is added but
        // its label gains the Hz note. At 100 Hz, 97 is added. At 30 Hz or less, sync is 0, and no
        // list entry equals 0, so no label is marked.
        uint sync = (uint)(maxHz > 30 ? maxHz - 3 : 0);   // etwas unter der Bildwiederholrate
        if (sync > 0 && !fpsValues.Contains(sync)) fpsValues.Add(sync);
        // "Aus" with value 0 is put first and outside the sort, so it stays at the top of the
        // drop-down.
        var fpsChoices = new List<(string Label, uint Value)> { (Loc.T("Aus"), 0u) };
        fpsChoices.AddRange(fpsValues.OrderBy(f => f)
                                     .Select(f => (f == sync
                                                       ? Loc.F("{0} FPS (deine {1} Hz − 3)", f, maxHz)
                                                       : Loc.F("{0} FPS", f), f)));

        return
        [
            new(FpsLimit, "Max. Bildrate",
                "Begrenzt die FPS direkt im Treiber. Mit G-Sync/FreeSync knapp unter der Hz-Zahl: kein Tearing und weniger Input-Lag.",
                fpsChoices.ToArray()),

            new(LowLatency, "Modus für niedrige Latenz",
                "„Ein“: die CPU bereitet höchstens 1 Bild vor → weniger Input-Lag. Spiele mit NVIDIA Reflex regeln das selbst.",
                new[]
                {
                    (Loc.T(""), 0u),
                    (Loc.T("Ein"), 1u),
                }),

            new(VSync, "Vertikale Synchronisierung",
                "„Aus“ für niedrigsten Input-Lag. „Schnell“ verhindert Tearing ohne die FPS zu begrenzen.",
                new[]
                {
                    (Loc.T(""), 0x60925292u),
                    (Loc.T("Aus"), 0x08416747u),
                    (Loc.T("Ein"), 0x47814940u),
                    (Loc.T("Schnell"), 0x18888888u),
                }),

            new(Power, "Energieverwaltungsmodus",
                "„Maximale Leistung“: die Grafikkarte taktet im Spiel nicht herunter – gleichmäßigere Frametimes.",
                new[]
                {
                    (Loc.T("Normal"), 0u),
                    (Loc.T("Optimale Energie"), 5u),
                    (Loc.T("Maximale Leistung"), 1u),
                }),

            new(Texture, "Texturfilterung – Qualität",
                "„Hohe Leistung“ bringt ein paar FPS, Texturen in der Ferne werden minimal unschärfer.",
                new[]
                {
                    (Loc.T("Hohe Qualität"), unchecked((uint)-10)),
                    (Loc.T("Qualität"), 0u),
                    (Loc.T("Leistung"), 10u),
                    (Loc.T("Hohe Leistung"), 20u),
                }),

            new(Threaded, "Threaded-Optimierung",
                "Nur für OpenGL-Spiele wie Minecraft: verteilt Treiberarbeit auf mehrere CPU-Kerne.",
                new[]
                {
                    (Loc.T("Automatisch"), 0u),
                    (Loc.T("Ein"), 1u),
                    (Loc.T("Aus"), 2u),
                }),

            new(ShaderCache, "Shader-Cache-Größe",
                "Unbegrenzt: kompilierte Shader werden nie gelöscht → weniger Ruckler nach Updates und in neuen Gebieten.",
                new[]
                {
                    (Loc.T("Unbegrenzt"), uint.MaxValue),
                }, GlobalOnly: true),
        ];
    }

    /// <summary>
    /// Built once in the constructor. Row creation, default reading and loading all iterate this
    /// list in the same order.
    /// </summary>
    private readonly List<Def> _defs;
    /// <summary>
    /// Maps a setting ID to the driver's default value. A setting whose default could not be read
    /// has no entry, so GetValueOrDefault passes 0 to Show.
    /// </summary>
    private readonly Dictionary<uint, uint> _defaults = new();
    private readonly ObservableCollection<GameItem> _games = new();
    private readonly ObservableCollection<SettingRow> _gameRows = new();
    private readonly ObservableCollection<SettingRow> _globalRows = new();
    /// <summary>
    /// _allGames holds every game entry, and _games is the filtered subset shown in GameList.
    /// </summary>
    private readonly List<GameItem> _allGames = new();
    private GameItem? _current;
    /// <summary>
    /// Raised on each game load. A load whose token no longer matches drops its results, so a slow
    /// earlier read cannot overwrite a later selection.
    /// </summary>
    private int _loadToken;
    private string? _vendorUrl;   // Treiberseite des Grafik-Herstellers
    private DriverInfo? _driver;

    /// <summary>
    /// Wraps a game profile for the list. HasCustom drives the list marker and is refreshed
    /// whenever the game's rows are loaded.
    /// </summary>
    public sealed class GameItem : Observable
    {
        private bool _custom;

        public GameItem(GameProfile p)
        {
            Art = new GamesPage.ProfileRow(p);
            Profile = p;
        }

        public GamesPage.ProfileRow Art { get; }
        public GameProfile Profile { get; }
        public string Name => Profile.Name;
        public string ExeName => Path.GetFileName(Profile.Exe);
        public bool HasCustom { get => _custom; set => Set(ref _custom, value); }
        public bool IsRunning { get; init; }
    }

    /// <summary>
    /// Registers a Loaded handler that runs InitAsync while the game list is still empty, so
    /// switching pages back and forth does not reload everything.
    /// </summary>
    public GraphicsPage()
    {
        InitializeComponent();
        _defs = BuildDefs();
        // Without support the method returns before rows, item sources and the Loaded handler are
        // set up, so none of the driver calls on this page run.
        if (!NvidiaSettings.IsSupported)
        {
            NoNvidia.Visibility = Visibility.Visible;
            ProgramsView.Visibility = GlobalView.Visibility = Visibility.Collapsed;
            Tabs.Visibility = Visibility.Collapsed;   // eine Panel, nicht zwei leere Tabs
            // Only "AMD" and "Intel" get their own text. Any other result keeps the panel's XAML
            // text, and the driver button stays hidden when no URL was returned.
            _vendorUrl = GpuVendorUrl(out string vendor);
            if (vendor == "AMD")
            {
                NoNvTitle.Text = Loc.T("AMD-Grafikkarte");
                NoNvText.Text = Loc.T(Vibrance.IsSupported
                    ? "Die Sättigung stellt Nyra auf der Spiele-Seite ein, auch pro Spiel. Anti-Lag, Radeon Chill und FPS-Limit stellst du in AMD Adrenalin ein (Gaming → Grafik) – dafür bietet AMD keine offene Schnittstelle."
                    : "Anti-Lag, Radeon Chill und FPS-Limit stellst du in AMD Adrenalin ein (Gaming → Grafik) – dafür bietet AMD keine offene Schnittstelle.");
            }
            else if (vendor == "Intel")
            {
                NoNvTitle.Text = Loc.T("Intel-Grafik");
                NoNvText.Text = Loc.T("Treibereinstellungen stellst du im Intel Graphics Software ein. Alle anderen Nyra-Funktionen laufen ganz normal.");
            }
            VendorDriverButton.Visibility = _vendorUrl != null ? Visibility.Visible : Visibility.Collapsed;
            return;
        }
        // Every definition gets a global row, but GlobalOnly ones such as the shader cache get no
        // game row. With the current list that gives 6 game rows and 7 global rows.
        foreach (var d in _defs)
        {
            if (!d.GlobalOnly) _gameRows.Add(MakeRow(d, false));
            _globalRows.Add(MakeRow(d, true));
        }
        GameSettings.ItemsSource = _gameRows;
        GlobalSettings.ItemsSource = _globalRows;
        GameList.ItemsSource = _games;
        // Beim ersten Anzeigen füllen
        Loaded += async (_, _) => { if (_games.Count == 0) await InitAsync(); };
    }

    private SettingRow MakeRow(Def d, bool global)
    {
        var row = new SettingRow(d);
        // global is captured per row, so the same Def writes either to the game profile or to the
        // global profile depending on which list the row sits in.
        row.Changed += async (r, opt) => await ApplyAsync(r, opt, global);
        return row;
    }

    private async Task InitAsync()
    {
        // The driver reads run on a worker thread. A setting whose read throws keeps no default
        // and is skipped without stopping the others.
        await Task.Run(() =>
        {
            // Der Treiberstandard je Einstellung, einmal
            foreach (var d in _defs)
                try
                {
                    NvidiaProfiles.AvailableValues(d.Id, out uint def);
                    _defaults[d.Id] = def;
                }
                catch { /* nicht überall lesbar */ }
        });
        // ReloadGames selects a game, which fires SelectionChanged and loads that game's rows. The
        // defaults are filled first, so Show receives them.
        ReloadGames();
        await LoadGlobalAsync();
        await LoadDriverAsync();
    }

    /// <summary>
    /// Die Treiberseite der vorhandenen Grafik: NVIDIA hat eigene Einstellungen, AMD und Intel
    /// keine offene Schnittstelle – da zählt die eigene Software.
    /// </summary>
    private static string? GpuVendorUrl(out string vendor)
    {
        vendor = "";
        try
        {
            // WMI lists every video controller, and vendor and model text are combined so that
            // either one can match.
            using var s = new ManagementObjectSearcher("SELECT Name, AdapterCompatibility FROM Win32_VideoController");
            foreach (ManagementObject g in s.Get())
            {
                string n = (g["AdapterCompatibility"]?.ToString() + " " + g["Name"]?.ToString()).ToUpperInvariant();
                if (n.Contains("AMD") || n.Contains("ADVANCED MICRO") || n.Contains("RADEON"))
                { vendor = "AMD"; return "https://www.amd.com/en/support/download/drivers.html"; }
                // An Intel match does not return. A later AMD adapter still wins, so a system with
                // onboard Intel graphics and a Radeon card reports AMD.
                if (n.Contains("INTEL"))
                    vendor = "Intel";   // daneben kann noch eine andere Grafik stecken ⇒ weitersuchen
            }
        }
        catch { /* ohne Grafiktreiber keine Seite */ }
        // Intel is reported only when no AMD adapter was found. Any other vendor, or a failed
        // query, yields no URL.
        return vendor == "Intel" ? "https://www.intel.com/content/www/us/en/support/detect.html" : null;
    }

    private void VendorDriver_Click(object sender, RoutedEventArgs e)
    {
        if (_vendorUrl != null)
            Process.Start(new ProcessStartInfo(_vendorUrl) { UseShellExecute = true });
    }

    private async Task LoadDriverAsync()
    {
        // DriverCheck.Check runs off the UI thread, and a null result leaves the driver box
        // hidden.
        _driver = await Task.Run(DriverCheck.Check);
        if (_driver is null) return;        // offline/kein NVIDIA: keine Zeile
        DriverBox.Visibility = Visibility.Visible;
        // There are three states: outdated with a newer version (a warning dot and the download
        // button), up to date, and no version to compare against (faint dot).
        if (_driver.IsOutdated)
        {
            DriverDot.Fill = (Brush)FindResource("Warn");
            DriverText.Text = Loc.F("Treiber {0} · neu: {1} vom {2:dd.MM.yyyy}", _driver.Installed, _driver.Latest!, _driver.LatestDate!);
            DriverButton.Visibility = Visibility.Visible;
        }
        else if (_driver.Latest != null)
            DriverText.Text = Loc.F("Treiber {0} · aktuell", _driver.Installed);
        else
        {
            DriverDot.Fill = (Brush)FindResource("Faint");
            DriverText.Text = Loc.F("Treiber {0} · NVIDIA gerade nicht erreichbar", _driver.Installed);
        }
    }

    private void Driver_Click(object sender, RoutedEventArgs e)
    {
        if (_driver != null) DriverCheck.OpenDownload(_driver);
    }

    /// <summary>Liste = die eigenen Spieleeinträge der App; NVIDIA-Profile ohne Eintrag bleiben unangetastet.</summary>
    private void ReloadGames(string? select = null)
    {
        // Backup keys have the form "nvapp:<exe>"; for example, "nvapp:game.exe" yields
        // "game.exe". These names mark games that already carry custom driver settings.
        var custom = BackupStore.Current.Extra.Keys.Where(k => k.StartsWith("nvapp:"))
                                            .Select(k => k.Split(':')[1])
                                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // die laufenden Prozessnamen EINMAL einsammeln, nicht pro Eintrag
        var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each Process is disposed right after its name is read. Names have no extension, which is
        // why the matching below strips ".exe".
        foreach (var pr in Process.GetProcesses())
            using (pr) { running.Add(pr.ProcessName); }
        _allGames.Clear();
        // Sort order: running games first, then games with custom settings, then the most recently
        // played, then by name. Entries without an exe are left out because the driver profile is
        // keyed by file name.
        foreach (var p in AppSettings.Current.Profiles
            .Where(p => !string.IsNullOrWhiteSpace(p.Exe))
            .OrderByDescending(p => running.Contains(Path.GetFileNameWithoutExtension(p.Exe)))
            .ThenByDescending(p => custom.Contains(Path.GetFileName(p.Exe)))
            .ThenByDescending(p => p.LastPlayed ?? DateTime.MinValue)
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var g = new GameItem(p)
            {
                HasCustom = custom.Contains(Path.GetFileName(p.Exe)),
                IsRunning = running.Contains(Path.GetFileNameWithoutExtension(p.Exe)),
            };
            _allGames.Add(g);
            // Art loading is started and not awaited, so the list appears before the images
            // arrive.
            g.Art.LoadArtAsync();
        }
        GameCount.Text = _allGames.Count.ToString();
        FilterGames(select);
    }

    /// <summary>Sucht im Spiele-Feld: Name oder Exe, ohne Enter-Taste.</summary>
    private void FilterGames(string? select = null)
    {
        // GameSearch can still be null when this runs during InitializeComponent, and the empty
        // query then keeps every game.
        string q = GameSearch?.Text.Trim() ?? "";
        // With no explicit target, the current selection's exe is kept across the refilter, and if
        // it was filtered out the first remaining game is taken.
        select ??= (GameList.SelectedItem as GameItem)?.Profile.Exe;
        _games.Clear();
        foreach (var g in _allGames.Where(g => q.Length == 0
            || g.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || g.Profile.Exe.Contains(q, StringComparison.OrdinalIgnoreCase)))
            _games.Add(g);
        // Assigning SelectedItem fires GameList_SelectionChanged, which loads that game's
        // settings. If _games is empty it becomes null and nothing is loaded.
        GameList.SelectedItem = _games.FirstOrDefault(g => g.Profile.Exe == select) ?? _games.FirstOrDefault();
    }

    private void GameSearch_Changed(object sender, TextChangedEventArgs e)
    {
        // The TextChanged event can arrive before GameList is assigned, and filtering then would
        // dereference null.
        if (GameList != null) FilterGames();
    }

    private async void GameList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (GameList.SelectedItem is not GameItem g) return;
        _current = g;
        HeaderName.Text = g.Name;
        HeaderExe.Text = g.ExeName;
        HeaderArt.DataContext = g.Art;
        await LoadGameAsync(g);
    }

    private async Task LoadGameAsync(GameItem g)
    {
        int token = ++_loadToken;
        var ids = _gameRows.Select(r => r.Def.Id).ToList();
        try
        {
            // Profiles are looked up by file name only, so the same exe in different folders
            // shares one driver profile. match is null when no profile contains the exe.
            var (match, values) = await Task.Run(() => NvidiaProfiles.GetMany(Path.GetFileName(g.Profile.Exe), ids));
            if (token != _loadToken) return;     // ein anderes Spiel ist inzwischen ausgewählt
            ProfileBadge.Text = match is null
                ? Loc.T("Noch kein NVIDIA-Profil – Nyra legt eins an")
                : Loc.F("NVIDIA-Profil: {0}", match);
            // values is indexed by every ID in ids, and these rows are the same rows the IDs were
            // taken from.
            foreach (var row in _gameRows)
                    row.Show(values[row.Def.Id], false, _defaults.GetValueOrDefault(row.Def.Id));
            g.HasCustom = _gameRows.Any(r => r.IsCustom);
        }
        catch (Exception ex) { MainWindow.ShowToast(Loc.T(ex.Message), ToastKind.Error); }
    }

    private async Task LoadGlobalAsync()
    {
        try
        {
            var ids = _globalRows.Select(r => r.Def.Id).ToList();
            // A null exe reads the global profile, so its match name is discarded.
            var (_, values) = await Task.Run(() => NvidiaProfiles.GetMany(null, ids));
            foreach (var row in _globalRows)
                row.Show(values[row.Def.Id], true, _defaults.GetValueOrDefault(row.Def.Id));
        }
        catch (Exception ex) { MainWindow.ShowToast(Loc.T(ex.Message), ToastKind.Error); }
    }

    /// <summary>
    /// The row already shows opt when this runs, so every path that writes nothing reloads to put
    /// the driver's actual value back.
    /// </summary>
    private async Task ApplyAsync(SettingRow row, Opt opt, bool global)
    {
        // A refused change reloads, so the drop-down shows the driver's value again.
        async Task Reload() { if (global) await LoadGlobalAsync(); else if (_current is { } c) await LoadGameAsync(c); }
        // Reload runs Show under _loading, so putting the old value back does not raise Changed
        // again.
        if (AppSettings.ReadOnly) { await Reload(); return; }     // schreibgeschützt: nichts in den Treiber schreiben
        if (!Admin.IsElevated)
        {
            MainWindow.ShowToast(Loc.T("NVIDIA-Einstellungen brauchen Admin-Rechte."), ToastKind.Error);
            await Reload();
            return;
        }
        // The current game is captured before any await, so a selection change during the write
        // still targets the game the user edited.
        var g = _current;
        // Without a selected game there is nothing to write for a game row, and the row stays as
        // picked.
        if (!global && g is null) return;

        row.IsBusy = true;
        try
        {
            // A null opt.Value is the default entry and resets the setting. Any other value is
            // written. SetForExe also gets the game's name, which is used when a profile has to be
            // created.
            string? exe = global ? null : Path.GetFileName(g!.Profile.Exe);
            await Task.Run(() =>
            {
                if (global)
                {
                    if (opt.Value is { } v) NvidiaProfiles.SetGlobal(row.Def.Id, v);
                    else NvidiaProfiles.ResetGlobal(row.Def.Id);
                }
                else if (opt.Value is { } v) NvidiaProfiles.SetForExe(exe!, g!.Name, row.Def.Id, v);
                else NvidiaProfiles.ResetForExe(exe!, row.Def.Id);
            });
            MainWindow.ShowToast(global
                ? Loc.F("{0}: global gespeichert", row.Title)
                : Loc.F("{0} für {1} gespeichert", row.Title, g!.Name), ToastKind.Success);
        }
        catch (Exception ex) { MainWindow.ShowToast(Loc.T(ex.Message), ToastKind.Error); }
        finally { row.IsBusy = false; }

        // The rows are reloaded after both success and failure. A game reload is skipped when
        // another game is selected by now, since that load belongs to the other game.
        if (global) await LoadGlobalAsync();
        else if (ReferenceEquals(g, _current)) await LoadGameAsync(g!);
    }

    /// <summary>
    /// Applies three fixed values that match the "Ein", "Maximale Leistung" and "Leistung" options
    /// of the definitions. If one write throws, the later ones in the lambda do not run.
    /// </summary>
    private async void Optimize_Click(object sender, RoutedEventArgs e)
    {
        var g = _current;
        if (g is null || AppSettings.ReadOnly) return;   // schreibgeschützt: nichts in den Treiber schreiben
        if (!Admin.IsElevated)
        {
            MainWindow.ShowToast(Loc.T("NVIDIA-Einstellungen brauchen Admin-Rechte."), ToastKind.Error);
            return;
        }
        string exe = Path.GetFileName(g.Profile.Exe);
        try
        {
            await Task.Run(() =>
            {
                // niedrige Latenz + maximale Leistung + Texturen „Leistung“
                NvidiaProfiles.SetForExe(exe, g.Name, LowLatency, 1);     // Ein
                NvidiaProfiles.SetForExe(exe, g.Name, Power, 1);          // Maximale Leistung
                NvidiaProfiles.SetForExe(exe, g.Name, Texture, 10);       // Leistung
            });
            MainWindow.ShowToast(Loc.F("{0}: auf FPS optimiert (niedrige Latenz, maximale Leistung, Texturen „Leistung“).", g.Name), ToastKind.Success);
        }
        catch (Exception ex) { MainWindow.ShowToast(Loc.T(ex.Message), ToastKind.Error); }
        // The game is reloaded even after an error, so the rows show whichever of the three writes
        // took effect.
        await LoadGameAsync(g);
    }

    private async void ResetGame_Click(object sender, RoutedEventArgs e)
    {
        var g = _current;
        if (g is null || AppSettings.ReadOnly) return;
        string exe = Path.GetFileName(g.Profile.Exe);
        try
        {
            // Only settings with a game row are reset, so a GlobalOnly setting in the game's
            // profile is left alone. Unlike the other write paths, this one does not check for
            // admin rights.
            await Task.Run(() => { foreach (var row in _gameRows) NvidiaProfiles.ResetForExe(exe, row.Def.Id); });
            MainWindow.ShowToast(Loc.F("{0}: wieder NVIDIA-Standard.", g.Name), ToastKind.Success);
        }
        catch (Exception ex) { MainWindow.ShowToast(Loc.T(ex.Message), ToastKind.Error); }
        await LoadGameAsync(g);
    }

    private async void ResetGlobal_Click(object sender, RoutedEventArgs e)
    {
        if (AppSettings.ReadOnly) return;
        try
        {
            await Task.Run(() =>
            {
                // Only rows marked custom by the last load are reset, so this depends on
                // LoadGlobalAsync having run. Settings already at default are not touched.
                foreach (var row in _globalRows.Where(r => r.IsCustom))
                    NvidiaProfiles.ResetGlobal(row.Def.Id);
            });
            MainWindow.ShowToast(Loc.T("Globale NVIDIA-Einstellungen zurückgesetzt."), ToastKind.Success);
        }
        catch (Exception ex) { MainWindow.ShowToast(Loc.T(ex.Message), ToastKind.Error); }
        await LoadGlobalAsync();
    }

    /// <summary>
    /// Spiel dazu: eine Exe auswählen und als eigenen, noch nicht aktivierten Spieleeintrag
    /// anlegen. Ist die Exe schon bekannt, wird sie nur ausgewählt.
    /// </summary>
    private void AddGame_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = Loc.T("Programme") + " (*.exe)|*.exe", Title = Loc.T("Spiel auswählen") };
        if (dlg.ShowDialog() != true) return;

        // Profiles are compared by file name without case, so the same game picked from a
        // different folder counts as known.
        string exe = Path.GetFileName(dlg.FileName);
        // bekannt (egal in welchem Ordner): nur die Auswahl setzen
        if (AppSettings.Current.Profiles.Any(p => string.Equals(Path.GetFileName(p.Exe), exe, StringComparison.OrdinalIgnoreCase)))
        {
            // Passing the stored Exe lets FilterGames find the existing entry. If the search box
            // hides it, the first visible game is selected instead.
            ReloadGames(AppSettings.Current.Profiles.First(p => string.Equals(Path.GetFileName(p.Exe), exe, StringComparison.OrdinalIgnoreCase)).Exe);
            return;
        }

        // The file description from the version resource becomes the display name. When it is
        // blank the name falls back to the file name without extension.
        string? desc = FileVersionInfo.GetVersionInfo(dlg.FileName).FileDescription;
        var p = new GameProfile
        {
            Name = string.IsNullOrWhiteSpace(desc) ? Path.GetFileNameWithoutExtension(exe) : desc!.Trim(),
            Exe = exe,
            ExePath = dlg.FileName,
            IsCustom = true,
            Enabled = false,
        };
        // The new profile is saved before reloading, so it is still there after a restart. Enabled
        // is false, so it only shows up in the list here.
        AppSettings.Current.Profiles.Add(p);
        AppSettings.Current.Save();
        ReloadGames(p.Exe);
    }

    private void Tab_Changed(object sender, RoutedEventArgs e)
    {
        // Tab_Changed can fire during InitializeComponent before the views exist.
        if (ProgramsView is null) return;
        bool global = TabGlobal.IsChecked == true;
        ProgramsView.Visibility = global ? Visibility.Collapsed : Visibility.Visible;
        GlobalView.Visibility = global ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Den Tab mit den globalen Einstellungen zeigen.</summary>
    public void ShowGlobalTab()
    {
        TabGlobal.IsChecked = true;
    }
}
