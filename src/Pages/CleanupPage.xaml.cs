/*
 * Drives a three-tab cleanup page (a junk-file list, a desktop tidier and an installed-games list)
 * plus a scan for the largest folders in the user profile. Each junk category is wrapped in a Row
 * that holds its size and status. Scans and cleans run on the thread pool through CleanupService,
 * and their results are written back to the rows after each await. Checkbox and size changes feed
 * a running total. The desktop tab rebuilds its grouped preview from DesktopTidy after every
 * option change, tidy or undo, while the games tab loads GameLibrary once and then fetches artwork
 * per game.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PcOptimizer.Core;
using PcOptimizer.Services;

namespace PcOptimizer.Pages
{
    public partial class CleanupPage : UserControl
    {
        /// <summary>
        /// Bindable view model for one cleanup category. Bytes is -1 until a scan has reported, and
        /// that value keeps the row out of every total.
        /// </summary>
        public sealed class Row : Observable
        {
            private bool _isChecked;
            private string? _note;
            private long _bytes = -1;
            private string _status = "wird analysiert";

            /// <summary>
            /// Category must be assigned before _isChecked, because CanRun reads
            /// Category.NeedsAdmin; a default-on category stays unchecked when it needs admin
            /// rights and the process is not elevated.
            /// </summary>
            public Row(CleanCategory c)
            {
                Category = c;
                _isChecked = c.DefaultOn && CanRun;
            }

            public CleanCategory Category { get; }
            public string Name => Loc.T(Category.Name);
            public string Description => Loc.T(Category.Description);
            public string? Warning => Category.Warning is null ? null : Loc.T(Category.Warning);
            public bool HasWarning => Category.Warning is not null;
            public bool CanRun => !Category.NeedsAdmin || Admin.IsElevated;
            public bool ShowAdminBadge => !CanRun;
            public event Action? Changed;

            /// <summary>
            /// Changed fires only when Set reports a real change, so re-assigning the same value
            /// does not recompute the page total.
            /// </summary>
            public bool IsChecked
            {
                get => _isChecked;
                set { if (Set(ref _isChecked, value)) Changed?.Invoke(); }
            }

            /// <summary>
            /// SizeText and SizeBrush are computed from _bytes, so they are raised by hand on every
            /// assignment.
            /// </summary>
            public long Bytes
            {
                get => _bytes;
                set { Set(ref _bytes, value); Raise(nameof(SizeText)); Raise(nameof(SizeBrush)); }
            }

            /// <summary>
            /// Plain field write: only SizeText is notified, because it is the only output that
            /// depends on the note.
            /// </summary>
            public string? Note
            {
                get => _note;
                set { _note = value; Raise(nameof(SizeText)); }
            }

            /// <summary>
            /// Example: -1 shows "…" (still scanning); 0 with a note shows "?" (the scan could not
            /// measure); 0 without a note, or any positive size, goes through Format.Bytes.
            /// </summary>
            public string SizeText => _bytes < 0 ? "…" : _note is not null && _bytes == 0 ? "?" : Format.Bytes(_bytes);

            /// <summary>
            /// Thresholds are in binary units: above 1L &lt;&lt; 30 (1,073,741,824 bytes) uses
            /// AccentBright, above 100L &lt;&lt; 20 (104,857,600 bytes) uses Text, and anything
            /// smaller, including -1, uses Muted.
            /// </summary>
            public Brush SizeBrush => (Brush)Application.Current.FindResource(
                _bytes > 1L << 30 ? "AccentBright" : _bytes > 100L << 20 ? "Text" : "Muted");

            public string StatusText { get => _status; set => Set(ref _status, value); }
        }

        /// <summary>
        /// One Row per CleanupService category, in that order; the list is both the ItemsSource and
        /// the source for totals, scans and cleans.
        /// </summary>
        private readonly List<Row> _rows;
        /// <summary>
        /// Set only through SetBusy, so the flag and the two buttons' enabled state stay in step.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Result of the last desktop scan; DeskTidy_Click hands exactly this list to
        /// DesktopTidy.Tidy.
        /// </summary>
        private List<DeskItem> _deskItems = new();
        /// <summary>
        /// Set before the first LoadGames await, so switching tabs again while loading does not
        /// start a second load.
        /// </summary>
        private bool _gamesLoaded;

        public CleanupPage()
        {
            InitializeComponent();
            _rows = CleanupService.Categories.Select(c => new Row(c)).ToList();
            // Every checkbox change recalculates the total to clean.
            foreach (var r in _rows) r.Changed += UpdateTotal;
            List.ItemsSource = _rows;

            // Loaded can fire again when the page is re-shown; the drive card is always refreshed,
            // but the full scan only runs while every row still has the unscanned -1.
            Loaded += async (_, _) =>
            {
                UpdateDrive();
                if (_rows.All(r => r.Bytes < 0)) await ScanAll();
            };
        }

        /// <summary>
        /// Fills the system-drive card. Any failure is swallowed, so the card keeps its previous
        /// values.
        /// </summary>
        private void UpdateDrive()
        {
            try
            {
                var root = Path.GetPathRoot(Environment.SystemDirectory)!;
                var (total, free) = StorageService.Drive(root);
                DriveTitle.Text = Loc.F("Laufwerk {0}", root.TrimEnd('\\'));
                // Resets to 0 first so the ring animates up from empty each time. Example: 500 GB
                // total with 100 GB free animates to 80.
                DriveRing.Value = 0;
                DriveRing.AnimateTo(100.0 * (total - free) / total);
                FreeNumber.AnimateTo(free);
                DriveDetail.Text = Loc.F("{0} von {1} belegt", Format.Bytes(total - free), Format.Bytes(total));
                // Turns the detail text to the Bad brush once free space falls under 5 % of the
                // drive, e.g. under 25 GB on 500 GB.
                DriveDetail.Foreground = (Brush)FindResource(free < total * 0.05 ? "Bad" : "Muted");
            }
            catch { }
        }

        /// <summary>
        /// Only checked rows with a positive size count; rows that are still scanning (-1) or empty
        /// (0) add nothing.
        /// </summary>
        private void UpdateTotal()
        {
            var total = _rows.Where(r => r.IsChecked && r.Bytes > 0).Sum(r => r.Bytes);
            TotalNumber.AnimateTo(total);
        }

        private void SetBusy(bool b)
        {
            _busy = b;
            ScanButton.IsEnabled = CleanButton.IsEnabled = !b;
        }

        /// <summary>
        /// Returns at once while a scan or clean is running. Every row is reset to -1 first, so the
        /// total drops to zero and fills in as results arrive.
        /// </summary>
        private async Task ScanAll()
        {
            if (_busy) return;
            SetBusy(true);
            foreach (var r in _rows) { r.Bytes = -1; r.StatusText = Loc.T("wird analysiert"); }
            // All categories are scanned in parallel on the thread pool; each continuation resumes
            // on the UI thread before touching the row.
            await Task.WhenAll(_rows.Select(async r =>
            {
                // Rows that need elevation are not scanned; setting 0 instead of -1 marks them as
                // finished and keeps them out of the total.
                if (!r.CanRun) { r.Bytes = 0; r.StatusText = Loc.T("braucht Admin-Rechte"); return; }
                var result = await Task.Run(() => CleanupService.Scan(r.Category));
                // Note goes before Bytes so that the Bytes setter re-raises SizeText with the note
                // already in place.
                r.Note = result.Note;
                r.Bytes = result.Bytes;
                r.StatusText = result.Note is not null ? Loc.T(result.Note)
                             : result.Files == 0 ? Loc.T("nichts zu tun")
                             : Loc.F("{0:N0} Dateien", result.Files);
                // Updates the total per finished category, so the number grows while slower scans
                // are still running.
                UpdateTotal();
            }));
            UpdateTotal();
            SetBusy(false);
        }

        private async void Scan_Click(object sender, RoutedEventArgs e) => await ScanAll();

        /// <summary>
        /// Cleans the checked, runnable categories one after another, keeps going past a failing
        /// category, and reports the sum in a single toast.
        /// </summary>
        private async void Clean_Click(object sender, RoutedEventArgs e)
        {
            var selected = _rows.Where(r => r.IsChecked && r.CanRun).ToList();
            if (selected.Count == 0) { MainWindow.ShowToast("Nichts ausgewählt.", ToastKind.Info); return; }

            SetBusy(true);
            long freed = 0;
            int skipped = 0;
            var errors = new List<string>();

            foreach (var r in selected)
            {
                // The winsxs category gets a longer-wait message; every other category shows the
                // generic deleting status.
                r.StatusText = r.Category.Id == "winsxs" ? "läuft … (dauert ein paar Minuten)" : "wird gelöscht …";
                try
                {
                    var result = await Task.Run(() => CleanupService.Clean(r.Category));
                    freed += result.FreedBytes;
                    skipped += result.Skipped;
                    r.StatusText = result.Skipped > 0
                        ? Loc.F("{0} frei · {1} gesperrt", Format.Bytes(result.FreedBytes), result.Skipped)
                        : Loc.F("{0} frei", Format.Bytes(result.FreedBytes));
                    // Re-scans after cleaning so the row shows what is left, e.g. locked files
                    // that were skipped, rather than zero.
                    var again = await Task.Run(() => CleanupService.Scan(r.Category));
                    r.Bytes = again.Bytes;
                }
                catch (Exception ex)
                {
                    // Only the first recorded message reaches the final toast; every failing row
                    // shows its own failure status.
                    errors.Add(ex.Message);
                    r.StatusText = Loc.T("fehlgeschlagen");
                }
            }

            // The total and the drive card are refreshed once after the whole pass, not per
            // category.
            UpdateTotal();
            UpdateDrive();
            SetBusy(false);

            if (errors.Count > 0)
                MainWindow.ShowToast(Loc.F("{0} freigegeben, aber: {1}", Format.Bytes(freed), Loc.T(errors[0])), ToastKind.Error);
            else
                MainWindow.ShowToast(skipped > 0
                        ? Loc.F("{0} freigegeben. {1:N0} Dateien waren in Benutzung und wurden übersprungen.", Format.Bytes(freed), skipped)
                        : Loc.F("{0} freigegeben.", Format.Bytes(freed)),
                    ToastKind.Success);
        }

        private async void CleanTab_Changed(object sender, RoutedEventArgs e)
        {
            // The tab toggles can raise this while the XAML is still being loaded, before the
            // named panels exist.
            if (GamesPanel is null || DesktopPanel is null) return;
            bool games = TabGames.IsChecked == true;
            bool desk = TabDesktop.IsChecked == true;
            GamesPanel.Visibility = games ? Visibility.Visible : Visibility.Collapsed;
            DesktopPanel.Visibility = desk ? Visibility.Visible : Visibility.Collapsed;
            // The junk list and its side panel are shown only when neither the games tab nor the
            // desktop tab is selected.
            JunkPanel.Visibility = JunkSide.Visibility = games || desk ? Visibility.Collapsed : Visibility.Visible;
            CleanSub.Text = Loc.T(games
                ? "Alle installierten Spiele nach Größe – von Steam, Epic, Riot, Ubisoft, Battle.net, EA und Rockstar."
                : desk
                    ? "Sortiert Verknüpfungen und Dateien in Ordner direkt auf dem Desktop. Deine Ordner bleiben, alles ist rückgängig zu machen."
                    : "Löscht nur Cache- und Temp-Dateien. Gesperrte Dateien werden übersprungen, eigene Dateien nie angefasst.");
            // The games list is loaded once per page instance, while the desktop preview is
            // rebuilt on every visit to its tab.
            if (games && !_gamesLoaded)
            {
                _gamesLoaded = true;
                await LoadGames();
            }
            if (desk) await LoadDesktop();
        }

        /// <summary>
        /// Mirrors the saved options into the checkboxes, rescans the desktop on a worker thread,
        /// then rebuilds the grouped preview and the button states.
        /// </summary>
        private async Task LoadDesktop()
        {
            var s = AppSettings.Current;
            // Setting IsChecked from code does not raise Click, so this does not re-enter
            // DeskOption_Click.
            DeskPublic.IsChecked = s.DesktopIncludePublic;
            DeskBroken.IsChecked = s.DesktopCleanBroken;
            DeskAuto.IsChecked = s.DesktopAutoTidy;
            DeskHide.IsChecked = DesktopTidy.IconsHidden;
            DeskCount.Text = "…";
            // Stays disabled until the scan has finished and found at least one item.
            DeskTidyButton.IsEnabled = false;

            try
            {
                _deskItems = await Task.Run(() => DesktopTidy.Scan(s.DesktopIncludePublic, s.DesktopCleanBroken));
                // Counts the files on the public desktop, leaving out desktop.ini; a missing
                // folder counts as 0.
                var pub = await Task.Run(() => Directory.Exists(DesktopTidy.PublicDesktop)
                    ? Directory.EnumerateFiles(DesktopTidy.PublicDesktop).Count(f => !f.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase))
                    : 0);
                DeskPublicSub.Text = Loc.F("{0} Verknüpfungen, die Programme für alle Benutzer ablegen.", pub);
            }
            catch (Exception ex)
            {
                App.Log(ex);
                // After a failed scan, the preview shows the empty state and tidying stays
                // disabled.
                _deskItems = new List<DeskItem>();
            }

            // Groups come out in enum order of DeskCat. Broken and duplicate shortcuts get a
            // recycle-bin title and the Warn brush; every other category gets a folder title named
            // by DesktopTidy.FolderName.
            var groups = _deskItems.GroupBy(i => i.Category).OrderBy(g => g.Key)
                .Select(g =>
                {
                    var (title, icon, brushKey) = g.Key switch
                    {
                        DeskCat.Broken => (Loc.T("Defekte Verknüpfungen → Papierkorb"), "\uE74D", "Warn"),
                        DeskCat.Duplicate => (Loc.T("Doppelte Verknüpfungen → Papierkorb"), "\uE74D", "Warn"),
                        DeskCat.Games => (Loc.F("Ordner „{0}“", DesktopTidy.FolderName(g.Key)), "\uE7FC", "AccentBright"),
                        DeskCat.Launchers => (Loc.F("Ordner „{0}“", DesktopTidy.FolderName(g.Key)), "\uE7B5", "AccentBright"),
                        DeskCat.Programs => (Loc.F("Ordner „{0}“", DesktopTidy.FolderName(g.Key)), "\uE71D", "AccentBright"),
                        DeskCat.Websites => (Loc.F("Ordner „{0}“", DesktopTidy.FolderName(g.Key)), "\uE774", "AccentBright"),
                        DeskCat.Installers => (Loc.F("Ordner „{0}“", DesktopTidy.FolderName(g.Key)), "\uE896", "AccentBright"),
                        DeskCat.Files => (Loc.F("Ordner „{0}“", DesktopTidy.FolderName(g.Key)), "\uE8A5", "AccentBright"),
                        _ => (Loc.F("Ordner „{0}“", DesktopTidy.FolderName(g.Key)), "\uE74D", "AccentBright"),
                    };
                    // Examples list the first six item names and append " …" when there are more,
                    // e.g. eight items give six names and an ellipsis.
                    return new DeskGroup(g.Key, title, icon,
                        (Brush)FindResource(brushKey),
                        g.Count().ToString(),
                        string.Join(", ", g.Select(i => i.Name).Take(6)) + (g.Count() > 6 ? " …" : ""));
                })
                .ToList();
            // Called before each new ItemsSource, the same way as for the games and folder lists.
            PcOptimizer.Controls.Fx.ResetStagger();
            DeskGroups.ItemsSource = groups;
            DeskEmpty.Visibility = groups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            DeskCount.Text = Loc.F("{0} Einträge", _deskItems.Count);
            DeskTidyButton.IsEnabled = _deskItems.Count > 0;
            DeskUndoButton.IsEnabled = DesktopTidy.CanUndo;
        }

        public sealed record DeskGroup(DeskCat Cat, string Title, string Icon, Brush IconBrush,
                                       string CountText, string Examples);

        /// <summary>
        /// Saves all three options at once and rescans, because the public-desktop and
        /// broken-shortcut settings change what the scan returns.
        /// </summary>
        private async void DeskOption_Click(object sender, RoutedEventArgs e)
        {
            var s = AppSettings.Current;
            s.DesktopIncludePublic = DeskPublic.IsChecked == true;
            s.DesktopCleanBroken = DeskBroken.IsChecked == true;
            s.DesktopAutoTidy = DeskAuto.IsChecked == true;
            s.Save();
            await LoadDesktop();
        }

        /// <summary>
        /// Does nothing without scanned items or when settings are read-only. The closing
        /// LoadDesktop runs after success or failure and re-enables the button when items remain.
        /// </summary>
        private async void DeskTidy_Click(object sender, RoutedEventArgs e)
        {
            if (_deskItems.Count == 0 || AppSettings.ReadOnly) return;
            DeskTidyButton.IsEnabled = false;
            try
            {
                var result = await Task.Run(() => DesktopTidy.Tidy(_deskItems));
                // Files that were in use are counted as Failed and added to the success message
                // instead of being reported as an error.
                MainWindow.ShowToast(Loc.F("Desktop aufgeräumt: {0} einsortiert, {1} in den Papierkorb.", result.Moved, result.Recycled)
                    + (result.Failed > 0 ? " " + Loc.F("{0} gerade in Benutzung – übersprungen.", result.Failed) : ""),
                    ToastKind.Success);
            }
            catch (Exception ex) { MainWindow.ShowToast(Loc.T(ex.Message), ToastKind.Error); }
            await LoadDesktop();
        }

        private async void DeskUndo_Click(object sender, RoutedEventArgs e)
        {
            if (AppSettings.ReadOnly) return;
            // Undo runs off the UI thread; the toast reports the restored count and notes that
            // recycled items have to be restored from the recycle bin.
            var n = await Task.Run(() => DesktopTidy.Undo());
            MainWindow.ShowToast(Loc.F("{0} Einträge wieder an ihrem alten Platz. Papierkorb-Einträge holst du im Papierkorb zurück.", n), ToastKind.Success);
            await LoadDesktop();
        }

        /// <summary>
        /// On failure the checkbox is set back to the actual hidden state reported by DesktopTidy,
        /// so it never shows a state that was not applied.
        /// </summary>
        private void DeskHide_Click(object sender, RoutedEventArgs e)
        {
            try { DesktopTidy.SetIconsHidden(DeskHide.IsChecked == true); }
            catch (Exception ex)
            {
                DeskHide.IsChecked = DesktopTidy.IconsHidden;
                MainWindow.ShowToast(Loc.T(ex.Message), ToastKind.Error);
            }
        }

        /// <summary>Öffnet direkt den Desktop-Reiter.</summary>
        public void ShowDesktopTab() => TabDesktop.IsChecked = true;

        /// <summary>
        /// GameLibrary.Load runs on the thread pool; rows, the total and the empty message are then
        /// set on the UI thread.
        /// </summary>
        private async Task LoadGames()
        {
            GamesLoading.Visibility = Visibility.Visible;
            GamesTotal.Text = "…";
            var games = await Task.Run(GameLibrary.Load);
            // 1 stands in for the largest size when the list is empty, so no Max is taken over an
            // empty sequence.
            var largest = games.Count > 0 ? games.Max(g => g.Bytes) : 1;
            var rows = games.Select(g => new GameRow(g, largest)).ToList();
            PcOptimizer.Controls.Fx.ResetStagger();
            GameList.ItemsSource = rows;
            GamesLoading.Visibility = Visibility.Collapsed;
            // Reuses the loading text element as the empty-state message.
            if (rows.Count == 0) { GamesLoading.Text = Loc.T("Keine Spiele gefunden."); GamesLoading.Visibility = Visibility.Visible; }
            GamesTotal.Text = Loc.F("{0} Spiele · {1}", rows.Count, Format.Bytes(games.Sum(g => g.Bytes)));
            // Artwork loads are started for every row without being awaited, so the list appears
            // before any images arrive.
            foreach (var row in rows) _ = row.LoadArtAsync();
        }

        /// <summary>
        /// Each button's Tag carries the GameRow it belongs to. Refresh re-raises every binding so
        /// the row picks up the new shader size.
        /// </summary>
        private void Shader_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not GameRow row) return;
            var freed = GameLibrary.ClearShaderCache(row.Game);
            row.Refresh();
            MainWindow.ShowToast(Loc.F("Shader-Cache von {0} geleert: {1} frei.", row.Name, Format.Bytes(freed)));
        }

        private void OpenGame_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not GameRow row || !row.HasPath) return;
            // The path is wrapped in quotes so folders with spaces reach explorer.exe as a single
            // argument.
            Process.Start("explorer.exe", "\"" + row.Game.Path + "\"");
        }

        private void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not GameRow row || row.Game.UninstallUri is null) return;
            try
            {
                // UseShellExecute lets the uninstall URI open through whatever handler the shell
                // has registered for it.
                Process.Start(new ProcessStartInfo(row.Game.UninstallUri) { UseShellExecute = true });
                MainWindow.ShowToast(row.Game.Source == "Steam"
                        ? Loc.F("Steam fragt jetzt nach, ob {0} wirklich deinstalliert werden soll.", row.Name)
                        : Loc.F("Deinstalliere {0} in der geöffneten Liste bzw. im Launcher.", row.Name),
                    ToastKind.Info);
            }
            catch (Exception ex) { MainWindow.ShowToast(ex.Message, ToastKind.Error); }
        }

        /// <summary>
        /// Bindable row for one installed game, with a size bar relative to the largest game and
        /// lazily loaded icon and cover art.
        /// </summary>
        public sealed class GameRow : Observable
        {
            private readonly long _largest;
            private ImageSource? _cover;
            private CoverService.IconArt? _icon;

            public GameRow(InstalledGame g, long largest)
            {
                Game = g;
                // Clamped to at least 1 so Share never divides by zero.
                _largest = Math.Max(1, largest);
            }

            public InstalledGame Game { get; }
            public string Name => Game.Name;
            public string Source => Game.Source;
            public string SizeText => Format.Bytes(Game.Bytes);
            /// <summary>
            /// Percentage of the largest game, e.g. 20 GB against a 50 GB largest gives 40.
            /// </summary>
            public double Share => 100.0 * Game.Bytes / _largest;
            /// <summary>
            /// Checks the disk on every read, so a folder deleted since loading disables the open
            /// action.
            /// </summary>
            public bool HasPath => Game.Path is not null && Directory.Exists(Game.Path);
            /// <summary>
            /// The shader action appears only above 1L &lt;&lt; 20, i.e. more than 1,048,576 bytes
            /// of cache.
            /// </summary>
            public bool HasShader => Game.ShaderBytes > 1L << 20;
            public string ShaderText => Loc.F("Shader-Cache {0} leeren", Format.Bytes(Game.ShaderBytes));
            public ImageSource? Cover => _cover;

            /// <summary>Das echte Spielsymbol, wenn es keine Titelgrafik gibt.</summary>
            public ImageSource? IconImage => _cover is null ? _icon?.Icon : null;

            /// <summary>Anfangsbuchstabe auf Markenfarbe – wenn es weder Titelgrafik noch Symbol gibt.</summary>
            public bool ShowInitial => _cover is null && _icon is null;
            /// <summary>
            /// Uses the first character upper-cased invariantly, or "?" for an empty name.
            /// </summary>
            public string Initial => Game.Name.Length > 0 ? char.ToUpperInvariant(Game.Name[0]).ToString() : "?";

            /// <summary>Markenfarbe aus dem Spielsymbol, sonst eine feste Grundfarbe.</summary>
            public Brush TileBrush
            {
                get
                {
                    // Falls back to a fixed colour without an icon tint. The gradient runs at 45
                    // degrees to half of each channel, e.g. (200, 100, 50) fades to (100, 50, 25).
                    var c = _icon?.Tint ?? Color.FromRgb(92, 8, 87);
                    var b = new LinearGradientBrush(c, Color.FromRgb((byte)(c.R / 2), (byte)(c.G / 2), (byte)(c.B / 2)), 45);
                    // Frozen, because a new brush is built on every read of the property.
                    b.Freeze();
                    return b;
                }
            }

            /// <summary>
            /// Joins drive root, last-update date and full path; empty parts, such as a root that
            /// Path.GetPathRoot cannot find, are dropped before joining.
            /// </summary>
            public string Detail
            {
                get
                {
                    var parts = new List<string>();
                    if (Game.Path is not null) parts.Add(Path.GetPathRoot(Game.Path)?.TrimEnd('\\') ?? "");
                    if (Game.LastUpdated is { } t) parts.Add(Loc.F("zuletzt aktualisiert {0:dd.MM.yyyy}", t));
                    if (Game.Path is not null) parts.Add(Game.Path);
                    return string.Join("  ·  ", parts.Where(p => p.Length > 0));
                }
            }

            /// <summary>
            /// Two stages: the icon first (from the exe, if one is known), then the cover. Each
            /// stage raises the properties that decide which of cover, icon and initial is shown.
            /// </summary>
            public async Task LoadArtAsync()
            {
                // A Steam id that is zero or negative is stored as 0, and the profile is then
                // flagged as custom.
                var profile = new GameProfile
                {
                    Name = Game.Name,
                    Exe = Path.GetFileName(Game.ExePath ?? ""),
                    ExePath = Game.ExePath,
                    SteamAppId = Game.SteamAppId > 0 ? Game.SteamAppId : 0,
                    IsCustom = Game.SteamAppId <= 0,
                };

                // Spielsymbol sofort – sonst den Anfangsbuchstaben
                if (Game.ExePath is not null)
                    _icon = await Task.Run(() => CoverService.GetIcon(profile));
                Raise(nameof(IconImage));
                Raise(nameof(TileBrush));
                Raise(nameof(ShowInitial));

                // Once a cover is present, IconImage goes back to null and ShowInitial to false,
                // so the cover takes over the tile.
                _cover = await CoverService.GetCoverAsync(profile);
                Raise(nameof(Cover));
                Raise(nameof(IconImage));
                Raise(nameof(ShowInitial));
            }

            /// <summary>
            /// An empty property name tells bindings that every property of the row may have
            /// changed.
            /// </summary>
            public void Refresh() => Raise(string.Empty);
        }

        public void ShowGamesTab() => TabGames.IsChecked = true;

        /// <summary>
        /// Lists the largest folders in the user profile, searching up to five levels deep and
        /// keeping twelve.
        /// </summary>
        private async void Hogs_Click(object sender, RoutedEventArgs e)
        {
            HogButton.IsEnabled = false;
            HogList.ItemsSource = null;
            var root = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The Progress is created on the UI thread, so its callback posts back there and can
            // write the status text while the scan runs on the thread pool.
            var progress = new Progress<long>(b => HogStatus.Text = Loc.F("Zähle … {0} durchsucht", Format.Bytes(b)));
            try
            {
                var result = await Task.Run(() => StorageService.BiggestFolders(root, maxDepth: 5, take: 12, progress));
                Fx_Reset();
                HogList.ItemsSource = result.Select(f => new HogRow(f.Path, f.Display, Format.Bytes(f.Bytes))).ToList();
                HogStatus.Text = result.Count == 0 ? "Keine Ordner über 500 MB gefunden." : "Die größten Ordner in deinem Profil:";
            }
            catch (Exception ex) { HogStatus.Text = Loc.T("Analyse fehlgeschlagen: ") + ex.Message; }
            // Re-enabled after both success and failure, since the catch does not return.
            HogButton.IsEnabled = true;
        }

        private static void Fx_Reset() => PcOptimizer.Controls.Fx.ResetStagger();

        /// <summary>
        /// Opens only folders that still exist when clicked; the row's Path is quoted for
        /// explorer.exe.
        /// </summary>
        private void OpenHog_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is HogRow row && Directory.Exists(row.Path))
                Process.Start("explorer.exe", "\"" + row.Path + "\"");
        }

        public sealed record HogRow(string Path, string Display, string SizeText);
    }
}
