/*
 * Drives the games page. It builds one observable row per saved game profile and keeps the rows in
 * a list whose order also backs the FPS game picker. A filtered and re-sorted view of that list
 * feeds the profile list. While the page is loaded, a 2.5 second timer polls running processes to
 * mark rows as running or boosted and to stamp the last-played time, and the watcher's active-game
 * event refreshes the status header. Row setting changes go through SettingsChanged into a 400 ms
 * save debounce, and the desktop saturation slider uses its own 45 ms debounce. FPS results are
 * stored per exe name, with the first one read as the baseline and the newest as the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PcOptimizer.Controls;
using PcOptimizer.Core;
using PcOptimizer.Services;

namespace PcOptimizer.Pages
{
    /// <summary>Spiele-Seite: Nyra Core · Boost-Apps · FPS-Messung · Spiel-Profile.</summary>
    public partial class GamesPage : UserControl
    {
        // ---- Grundfarben der Vorschau-Leiste ----
        static readonly System.Windows.Media.Color[] PreviewBase = new[]
        {
            System.Windows.Media.Color.FromRgb(0xFF, 0x4D, 0x4D),
            System.Windows.Media.Color.FromRgb(0xFF, 0xD8, 0x4D),
            System.Windows.Media.Color.FromRgb(0x4D, 0xFF, 0x88),
            System.Windows.Media.Color.FromRgb(0x4D, 0xB8, 0xFF),
            System.Windows.Media.Color.FromRgb(0xD2, 0x4D, 0xFF),
        };

        // ---------- FPS-Anzeige ----------

        internal static string LowsText(FpsResult r) =>
            Loc.F("1 % Low {0:0} · 0,1 % Low {1:0} · {2:dd.MM. HH:mm}", r.Low1, r.Low01, r.Date);

        /// <summary>
        /// Applies the same test that ApplyView uses inline: the display name is compared
        /// culture-aware and case-insensitively, the exe name ordinally and case-insensitively. A
        /// search for "exe" therefore matches every row whose exe ends in .exe.
        /// </summary>
        bool MatchesSearch(ProfileRow r) =>
            r.Name.Contains(_search, StringComparison.CurrentCultureIgnoreCase) ||
            r.Profile.Exe.Contains(_search, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// View model for one profile card. Most properties read and write straight through to the
        /// shared GameProfile, so edits land in AppSettings.Current.Profiles at once, and
        /// SettingsChanged tells the page to schedule a save.
        /// </summary>
        public sealed class ProfileRow : Observable
        {
            /// <summary>
            /// Both are filled by LoadArtAsync; while both are null the card shows the initial
            /// letter.
            /// </summary>
            System.Windows.Media.ImageSource? _cover;
            CoverService.IconArt _icon;

            public ProfileRow(GameProfile p) => Profile = p;
            public GameProfile Profile { get; }
            public string Name => Profile.Name;
            public bool IsCustom => Profile.IsCustom;

            /// <summary>Anfangsbuchstabe als Platzhalter ohne Grafik.</summary>
            public string Initial => Profile.Name.Length > 0
                ? char.ToUpperInvariant(Profile.Name[0]).ToString()
                : "?";

            // --- auffällige Platzhalter-Kachel ohne Grafik ---

            static readonly (string c1, string c2)[] Tiles =
            {
                ("#E03AD2", "#7A0B73"), ("#A06BFF", "#4B1FA8"),
                ("#FF6FA8", "#9C1258"), ("#C54BFF", "#62128F"),
                ("#FF7AD9", "#8C0E70"), ("#8F7CFF", "#3A2A9C"),
            };

            // --- Cover-Grafik & Fallback-Sichtbarkeit (asynchron nachgeladen) ---

            public System.Windows.Media.ImageSource? Cover => _cover;
            public bool HasCover => _cover != null;
            /// <summary>
            /// The icon is hidden once a cover exists, and the initial shows only when neither a
            /// cover nor an icon has loaded.
            /// </summary>
            public System.Windows.Media.ImageSource? IconImage => _cover != null ? null : _icon?.Icon;
            public bool ShowInitial => _cover == null && (_icon == null);

            /// <summary>Farbige Kachel: mit Exe-Icon im Farbton des Icons, sonst eine feste Platzhalterfarbe.</summary>
            public System.Windows.Media.Brush TileBrush
            {
                get
                {
                    System.Windows.Media.Brush b;
                    if (_icon is not null)
                    {
                        var t = _icon.Tint;
                        // With an icon, the gradient runs from the tint brightened by 15 % to the
                        // tint at 45 % brightness. For example, tint (200, 100, 50) gives (230,
                        // 115, 57) to (90, 45, 22).
                        b = new System.Windows.Media.LinearGradientBrush(Shade(t, 1.15), Shade(t, 0.45), 45);
                    }
                    else
                    {
                        // Without an icon, the colour pair is picked from the lowercase exe name
                        // through StableHash, so a game keeps its colours across runs and
                        // regardless of case. For example, "a" hashes to 624, and 624 % 6 = 0
                        // selects the first pair.
                        var (c1, c2) = Tiles[Math.Abs(StableHash(Profile.Exe) % Tiles.Length)];
                        b = new System.Windows.Media.LinearGradientBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(c1),
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(c2), 45);
                    }
                    // Freezing makes the brush read-only, which WPF requires before a brush can be
                    // shared across threads. A new brush is built on every read.
                    b.Freeze();
                    return b;
                }
            }

            /// <summary>
            /// Loads art in two stages. The exe icon is fetched on the thread pool and announced
            /// first. Then the cover is awaited, and the visibility properties are raised again
            /// because a cover hides both icon and initial. The awaits resume on the captured
            /// context, so when started from the UI thread the Raise calls run there.
            /// </summary>
            public async System.Threading.Tasks.Task LoadArtAsync()
            {
                _icon = await System.Threading.Tasks.Task.Run(() => CoverService.GetIcon(Profile));
                Raise(nameof(IconImage)); Raise(nameof(TileBrush)); Raise(nameof(ShowInitial));
                _cover = await CoverService.GetCoverAsync(Profile);
                Raise(nameof(Cover)); Raise(nameof(HasCover));
                Raise(nameof(IconImage)); Raise(nameof(ShowInitial));
            }

            /// <summary>
            /// Scales each channel by f and clamps it to 0–255. The byte cast truncates, so 50 ×
            /// 1.15 = 57.5 becomes 57.
            /// </summary>
            static System.Windows.Media.Color Shade(System.Windows.Media.Color c, double f) =>
                System.Windows.Media.Color.FromRgb(
                    (byte)Math.Clamp(c.R * f, 0, 255), (byte)Math.Clamp(c.G * f, 0, 255),
                    (byte)Math.Clamp(c.B * f, 0, 255));

            /// <summary>
            /// Multiply-by-31 hash over the lowercase string. Overflow wraps in the default
            /// unchecked context, and masking with int.MaxValue clears the sign bit, so the result
            /// is never negative. Unlike string.GetHashCode, which .NET randomizes per process, it
            /// gives the same value on every run.
            /// </summary>
            static int StableHash(string s)
            {
                int h = 17;
                foreach (var ch in s.ToLowerInvariant())
                    h = h * 31 + ch;
                return h & int.MaxValue;
            }

            // --- Vibrance-Sättigung ---

            public bool VibranceSupported => Services.Vibrance.IsSupported;
            /// <summary>
            /// Falls back to 50, the neutral value used elsewhere on this page, when no vibrance
            /// support is available.
            /// </summary>
            public int VibranceMin => Services.Vibrance.IsSupported ? Services.Vibrance.MinPercent : 50;

            // --- Priorität und RAM leeren brauchen Admin-Rechte ---

            public bool CanPriority => Admin.IsElevated;
            /// <summary>
            /// Both flags only mirror elevation. Priority changes in Enabled and HighPriority, and
            /// the priority and purge entries in Summary, are likewise gated on elevation.
            /// </summary>
            public bool CanPurge => Admin.IsElevated;

            /// <summary>
            /// Runtime-only state set by PollRunning; it is not stored in the profile.
            /// </summary>
            bool _running, _boosted;
            public bool IsRunning { get => _running; set => Set(ref _running, value); }
            public bool IsBoosted { get => _boosted; set => Set(ref _boosted, value); }

            public bool Enabled
            {
                get => Profile.Enabled;
                set
                {
                    // The early return keeps a repeated write of the same value from reapplying
                    // priority and from triggering a save.
                    if (Profile.Enabled == value) return;
                    Profile.Enabled = value;
                    // Switching the profile on or off also raises or restores the game's process
                    // priority right away, but only when the profile asks for high priority and
                    // the app is elevated.
                    if (Profile.HighPriority && Admin.IsElevated) TrySetPriority(value);
                    Changed();
                }
            }
            public bool ChangeVibrance { get => Profile.ChangeVibrance; set { Profile.ChangeVibrance = value; Changed(); } }
            public double Vibrance
            {
                get => Profile.Vibrance;
                set
                {
                    // Slider values are rounded to whole percent, so 60.3 and 60.4 both become 60,
                    // and the second write returns early without saving.
                    var v = (int)Math.Round(value);
                    if (v == Profile.Vibrance) return;
                    Profile.Vibrance = v;
                    Raise(nameof(VibranceText));
                    // Only VibranceText and Summary are raised instead of every property, so
                    // dragging the slider does not refresh the whole card; the change is still
                    // saved.
                    Changed(raiseAll: false);
                }
            }
            public string VibranceText => $"{Profile.Vibrance} %";
            public bool HighPriority
            {
                get => Profile.HighPriority;
                // Priority is applied live only while the profile is enabled; for a disabled
                // profile the flag is just stored.
                set { Profile.HighPriority = value; if (Profile.Enabled && Admin.IsElevated) TrySetPriority(value); Changed(); }
            }
            public bool UltimatePower { get => Profile.UltimatePower; set { Profile.UltimatePower = value; Changed(); } }
            public bool PurgeStandby { get => Profile.PurgeStandby; set { Profile.PurgeStandby = value; Changed(); } }
            public bool CloseApps { get => Profile.CloseApps; set { Profile.CloseApps = value; Changed(); } }
            public bool TimerBoost { get => Profile.TimerBoost; set { Profile.TimerBoost = value; Changed(); } }

            /// <summary>Letzte Nutzung als lesbarer Text.</summary>
            public string LastPlayedText
            {
                get
                {
                    // Days are counted between calendar dates, not elapsed hours: a game played
                    // yesterday at 23:59 and read today at 00:01 gives 1, which shows "gestern".
                    // Zero or a future date reads as today, 2–29 days as a count, and 30 or more
                    // as the date.
                    if (Profile.LastPlayed is not { } t) return "";
                    int days = (DateTime.Now.Date - t.Date).Days;
                    if (days <= 0) return Loc.T("zuletzt heute");
                    if (days == 1) return Loc.T("zuletzt gestern");
                    return days < 30 ? Loc.F("zuletzt vor {0} Tagen", days) : Loc.F("zuletzt am {0:dd.MM.yyyy}", t);
                }
            }

            public string Summary
            {
                get
                {
                    // A disabled profile shows only the exe and, if known, when it was last
                    // played.
                    if (!Profile.Enabled) return LastPlayedText.Length > 0 ? Profile.Exe + "  ·  " + LastPlayedText : Profile.Exe;
                    var parts = new List<string> { Profile.Exe };
                    // Each boost is listed only if it is switched on and can run on this machine:
                    // vibrance needs driver support, and priority and RAM purge need elevation.
                    if (Profile.ChangeVibrance && Services.Vibrance.IsSupported) parts.Add(Loc.F("Sättigung {0} %", Profile.Vibrance));
                    if (Profile.HighPriority && Admin.IsElevated) parts.Add(Loc.T("Priorität hoch"));
                    if (Profile.UltimatePower) parts.Add(Loc.T("Ultimative Leistung"));
                    if (Profile.PurgeStandby && Admin.IsElevated) parts.Add(Loc.T("RAM leeren"));
                    if (Profile.TimerBoost) parts.Add(Loc.T("Timer 0,5 ms"));
                    if (Profile.CloseApps) parts.Add(Loc.T("Apps schließen"));
                    return string.Join("  ·  ", parts);
                }
            }

            public event Action? SettingsChanged;
            /// <summary>
            /// Raising with an empty property name is the INotifyPropertyChanged signal that all
            /// properties changed, so every binding on the card re-reads. The narrow form refreshes
            /// only Summary. Every call in this class keeps save true, so each setting change fires
            /// SettingsChanged.
            /// </summary>
            void Changed(bool save = true, bool raiseAll = true)
            {
                if (raiseAll) Raise("");
                else Raise(nameof(Summary));
                if (save) SettingsChanged?.Invoke();
            }

            /// <summary>
            /// Called by PollRunning after it writes LastPlayed directly on the profile, which
            /// bypasses any setter notification.
            /// </summary>
            public void RefreshSummary() => Raise(nameof(Summary));

            /// <summary>
            /// Errors from the priority change become an error toast prefixed with the game name
            /// instead of propagating into the property setter that called this.
            /// </summary>
            void TrySetPriority(bool on)
            {
                try { GameWatcher.SetHighPriority(Profile, on); }
                catch (Exception ex) { MainWindow.ShowToast(Profile.Name + ": " + Loc.T(ex.Message), ToastKind.Error); }
            }
        }

        // ---------- Boost-App-Zeile ----------

        public sealed class BoostRow
        {
            readonly BoostApp _app;
            public BoostRow(BoostApp app)
            {
                _app = app;
                // The icon is looked up once, at construction, from the exe found on this PC; a
                // null icon is what marks the app as not installed.
                Icon = IconService.FromFile(IconService.FindExe(_app.Exe), 32);
            }
            public string Name => Loc.T(_app.Name);
            public string Note => Loc.T(_app.Note);
            /// <summary>
            /// Reads and writes go directly to BoostService on every access, and this class raises
            /// no change notifications.
            /// </summary>
            public bool On
            {
                get => BoostService.IsEnabled(_app);
                set => BoostService.SetEnabled(_app, value);
            }
            public System.Windows.Media.ImageSource? Icon { get; }
            public bool Installed => Icon != null;
            public bool Missing => !Installed;
            /// <summary>
            /// Missing apps are drawn at 45 % opacity, and their tooltip adds a not-found note.
            /// </summary>
            public double Dim => Installed ? 1.0 : 0.45;
            public string Tip => Installed ? Note : Note + " · " + Loc.T("auf diesem PC nicht gefunden");
        }

        /// <summary>
        /// Holds every profile row in the same order as the FPS game picker, so an index into
        /// FpsGame is an index into this list. AddGame_Click and Remove_Click rebuild the picker
        /// whenever the list changes.
        /// </summary>
        readonly List<ProfileRow> _rows = new();
        readonly GameWatcher _watcher;
        /// <summary>
        /// Polls running processes every 2.5 s, only between Loaded and Unloaded.
        /// </summary>
        readonly System.Windows.Threading.DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(2.5) };
        /// <summary>
        /// Restarted on each slider move, so the driver call runs only once the slider has rested
        /// for 45 ms.
        /// </summary>
        readonly System.Windows.Threading.DispatcherTimer _vibDebounce = new() { Interval = TimeSpan.FromMilliseconds(45) };
        /// <summary>
        /// Restarted by every setting change, so rapid edits coalesce into one save 400 ms after
        /// the last one.
        /// </summary>
        readonly System.Windows.Threading.DispatcherTimer _saveDebounce = new() { Interval = TimeSpan.FromMilliseconds(400) };
        bool _measuring;
        /// <summary>
        /// Stays false until the end of the constructor. Until then, ValueChanged events raised
        /// while the slider's Minimum and Value are set never reach the driver or the settings.
        /// </summary>
        bool _initialized;   // Slider von XAML darf nicht vorzeitig feuern

        public GamesPage(GameWatcher watcher)
        {
            InitializeComponent();
            _watcher = watcher;
            var s = AppSettings.Current;

            // --- Desktop-Vibrance ---
            if (Services.Vibrance.IsSupported)
            {
                ((TextBlock)VendorBadge.Child).Text = Services.Vibrance.Vendor;
                DesktopSlider.Minimum = Services.Vibrance.MinPercent;
                // An unreadable current value falls back to the neutral 50.
                var cur = Services.Vibrance.GetPercent() ?? 50;
                DesktopSlider.Value = cur;
                VibranceNumber.Value = cur;
                UpdateVibranceVisuals(cur);
            }
            else
            {
                DesktopSlider.IsEnabled = false;
                VendorBadge.Style = (Style)FindResource("BadgeNeutral");
                ((TextBlock)VendorBadge.Child).Text = Loc.T("nicht verfügbar");
                VibranceHint.Text = Loc.T(Services.Vibrance.Error ?? "Nicht verfügbar.");
                VibranceNumber.Value = 50;
            }
            // Each timer stops itself in its tick, so it fires once per burst of restarts.
            _vibDebounce.Tick += (_, _) => { _vibDebounce.Stop(); ApplyDesktopVibrance(); };
            _saveDebounce.Tick += (_, _) => { _saveDebounce.Stop(); AppSettings.Current.Save(); };

            // --- Nyra Core ---
            BackgroundToggle.IsChecked = s.RunInBackground;
            // Autostart is read from the system rather than from the settings.
            AutostartToggle.IsChecked = Tray.IsAutostart();
            NotifyToggle.IsChecked = s.BoostNotifications;

            // --- laufende Prozesse (einmal holen) ---
            var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Process names are collected once here and used both for the initial order and for
            // picking the default FPS game. Each Process object is disposed right after its name
            // is read.
            foreach (var p in Process.GetProcesses())
                using (p) running.Add(p.ProcessName);

            // --- Spiel-Profile: aktiv  >  läuft  >  Name ---
            var rows = s.Profiles.OrderByDescending(p => p.Enabled)
                .ThenByDescending(p => running.Contains(Path.GetFileNameWithoutExtension(p.Exe)))
                .ThenBy(p => p.Name);
            // This initial order (enabled, then running, then name) fixes the index order shared
            // with the FPS picker; the visible list is sorted separately by ApplyView.
            foreach (var p in rows)
            {
                var r = new ProfileRow(p);
                // Every change on a row restarts the save debounce and refreshes the counter and
                // status header.
                r.SettingsChanged += () => { _saveDebounce.Stop(); _saveDebounce.Start(); UpdateCounter(); };
                _rows.Add(r);
            }
            // UpdateCounter runs before ApplyView. PollRunning, reached through UpdateStatus,
            // rebuilds the view only once ItemsSource is set, so the first view comes from
            // ApplyView.
            UpdateCounter();
            ApplyView();
            // Art loads fire and forget, and each row updates its own card as its icon and cover
            // arrive. The boost app list is then built on the thread pool, installed apps first,
            // and assigned to BoostList through a continuation on the UI context.
            foreach (var r in _rows) _ = r.LoadArtAsync();

            // --- System-Tweaks (Akkordeon) ---
            _ = System.Threading.Tasks.Task.Run(() =>
                    BoostService.Known.Select(a => new BoostRow(a)).OrderByDescending(r => r.Installed).ToList())
                .ContinueWith(t => BoostList.ItemsSource = t.Result,
                              System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());

            // --- FPS-Messung: Spiel wählen, Ergebnisse ---
            FpsGame.ItemsSource = _rows.Select(r => r.Name).ToList();
            // The FPS picker defaults to the first row whose game is running, otherwise to the
            // first row.
            var first = _rows.FirstOrDefault(r => running.Contains(Path.GetFileNameWithoutExtension(r.Profile.Exe)));
            FpsGame.SelectedIndex = first != null ? _rows.IndexOf(first) : 0;

            // Without elevation the start button stays disabled; the finally block in
            // FpsStart_Click likewise re-enables it only when elevated.
            if (!Admin.IsElevated)
            {
                FpsStart.IsEnabled = false;
                FpsStatus.Text = Loc.T("Die FPS-Messung braucht Admin-Rechte.");
            }

            // The watcher event is queued onto the page's dispatcher, so UpdateStatus touches the
            // controls on the UI thread whichever thread raises the event.
            _watcher.ActiveChanged += _ => Dispatcher.BeginInvoke(UpdateStatus);
            _poll.Tick += (_, _) => PollRunning();
            // Polling runs only while the page is loaded, with an immediate poll and status
            // refresh on each load.
            Loaded += (_, _) => { _poll.Start(); PollRunning(); UpdateStatus(); };
            Unloaded += (_, _) => _poll.Stop();
            _initialized = true;
        }

        // ---------- Desktop-Sättigung ----------

        void DesktopSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Without this guard, setting the slider during construction would immediately write
            // saturation back to the driver.
            if (!_initialized) return;
            var v = (int)Math.Round(e.NewValue);
            // The number and the preview follow every move at once; only the driver write and the
            // save wait for the debounce.
            VibranceNumber.AnimateTo(v);
            UpdateVibranceVisuals(v);
            _vibDebounce.Stop(); _vibDebounce.Start();
        }

        void ApplyDesktopVibrance()
        {
            // Reads the slider instead of taking a value, so the tick applies whatever position
            // the slider settled on. A value of 50 is stored as null and any other percent as is.
            var v = (int)Math.Round(DesktopSlider.Value);
            try
            {
                // If the driver call throws, the setting is left unchanged and the error appears
                // as a toast.
                Services.Vibrance.SetPercent(v);
                AppSettings.Current.DesktopVibrance = v == 50 ? null : v;
                _saveDebounce.Stop(); _saveDebounce.Start();   // nicht bei jeder Pixelstufe blockieren
            }
            catch (Exception ex) { MainWindow.ShowToast(ex.Message, ToastKind.Error); }
        }

        void ResetVibrance_Click(object sender, RoutedEventArgs e)
        {
            if (!Services.Vibrance.IsSupported) return;
            // A running animation on Value would override the local value set next, so it is
            // removed first. Setting 50 then goes through DesktopSlider_Changed like a user drag
            // and reaches the driver after the debounce.
            DesktopSlider.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, null);
            DesktopSlider.Value = 50;
        }

        void UpdateVibranceVisuals(int v)
        {
            // Thresholds: below 45 is paler, 45–55 standard, 56–74 strong, 75–89 very strong, and
            // 90 and up maximum. For example, 50 and 55 both read as standard.
            VibranceLabel.Text = Loc.T(v switch
            {
                < 45 => "blasser als normal",
                <= 55 => "Standard",
                < 75 => "kräftig",
                < 90 => "sehr kräftig",
                _ => "maximal"
            });
            // Vorschau-Leiste: Farben um ihren Grauwert mit v/50 gestreckt –
            // unter 50 % blasser, darüber kräftiger.
            double f = v / 50.0;
            var stops = new[] { PreviewStop1, PreviewStop2, PreviewStop3, PreviewStop4, PreviewStop5 };
            for (int i = 0; i < stops.Length; i++)
            {
                var c = PreviewBase[i];
                // Each preview colour is pushed away from or toward its luma gray by f = v/50. For
                // the red stop (255, 77, 77) the gray is about 130.4, so at v = 100 it becomes
                // (255, 23, 23) after clamping, while v = 0 collapses all channels to 130.
                double gray = 0.3 * c.R + 0.59 * c.G + 0.11 * c.B;
                byte Mix(byte ch) => (byte)Math.Clamp(gray + (ch - gray) * f, 0, 255);
                stops[i].Color = System.Windows.Media.Color.FromRgb(Mix(c.R), Mix(c.G), Mix(c.B));
            }
        }

        // ---------- FPS-Test ----------

        ProfileRow? FpsRow => FpsGame.SelectedIndex is >= 0 && FpsGame.SelectedIndex < _rows.Count
            ? _rows[FpsGame.SelectedIndex] : null;

        /// <summary>
        /// Any change of the selected game redraws the before and after cards from that game's
        /// stored results.
        /// </summary>
        void FpsGame_Changed(object sender, SelectionChangedEventArgs e) => RenderFps();

        void RenderFps()
        {
            // With no selection, or an index outside _rows, the cards stay as they are.
            if (FpsRow is not { } r) return;
            // Results are keyed by exe name, and a missing key is treated as an empty list.
            AppSettings.Current.FpsResults.TryGetValue(r.Profile.Exe, out var results);
            results ??= new List<FpsResult>();

            if (results.Count == 0)
            {
                // Any running count animation is removed before the dash is written.
                FpsBefore.BeginAnimation(AnimatedNumber.ValueProperty, null);
                FpsBefore.Text = "–";
                FpsBeforeLows.Text = Loc.T("noch nicht gemessen");
            }
            else
            {
                // The oldest stored result is the baseline.
                FpsBefore.AnimateTo(results[0].Avg);
                FpsBeforeLows.Text = LowsText(results[0]);
            }

            if (results.Count < 2)
            {
                FpsAfter.BeginAnimation(AnimatedNumber.ValueProperty, null);
                FpsAfter.Text = "–";
                FpsAfterLows.Text = Loc.T("nach dem Optimieren messen");
                FpsDelta.Visibility = Visibility.Collapsed;
            }
            else
            {
                var before = results[0];
                var after = results[^1];
                FpsAfter.AnimateTo(after.Avg);
                FpsAfterLows.Text = LowsText(after);
                // The delta compares the newest result with the first. An average of 100 before
                // and 112 after gives "+12 %", and 90 after gives "-10 %", each with at most one
                // decimal.
                double d = (after.Avg - before.Avg) / before.Avg * 100;
                FpsDelta.Visibility = Visibility.Visible;
                FpsDelta.Style = (Style)FindResource(d >= 0 ? "BadgeGood" : "BadgeBad");
                FpsDeltaText.Text = $"{(d >= 0 ? "+" : "")}{d:0.#} %";
            }
            // Reset is offered as soon as at least one result exists.
            FpsReset.Visibility = results.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        async void FpsStart_Click(object sender, RoutedEventArgs e)
        {
            // The _measuring flag blocks a second start while a run is being awaited, in addition
            // to the disabled button.
            if (_measuring || FpsRow is not { } r) return;
            // The game process is found by the exe's file name without extension. With several
            // matches the first one returned is measured, and all Process objects are disposed
            // once its id is taken.
            var procs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(r.Profile.Exe));
            int pid = procs.FirstOrDefault()?.Id ?? 0;
            foreach (var p in procs) p.Dispose();
            // Id 0 here stands for no matching process, so the user is asked to start the game
            // first.
            if (pid == 0)
            {
                MainWindow.ShowToast(Loc.F("Starte zuerst {0} – dann messen.", r.Name), ToastKind.Info);
                return;
            }

            _measuring = true;
            FpsStart.IsEnabled = false;
            try
            {
                // A tray notification and a five-second countdown give the user time to switch
                // into the game before the 30-second measurement begins.
                Tray.Notify("FPS-Test startet in 5 Sekunden", Loc.F("Wechsle jetzt in {0} und spiel normal weiter – Nyra misst 30 Sekunden.", r.Name));
                for (int s = 5; s > 0; s--)
                {
                    FpsStatus.Text = Loc.F("Startet in {0} s – wechsle jetzt ins Spiel …", s);
                    await System.Threading.Tasks.Task.Delay(1000);
                }
                var started = DateTime.Now;
                // Progress reports run on the UI thread because Progress<T> captures the context
                // it was created on. The remaining time comes from the wall clock and is clamped
                // at 0, so a late report never shows a negative count.
                var progress = new Progress<double>(fps =>
                    FpsStatus.Text = Loc.F("Misst … {0:0} FPS (noch {1:0} s)",
                        fps, Math.Max(0, 30 - (DateTime.Now - started).TotalSeconds)));
                var result = await FpsMeter.MeasureAsync(pid, TimeSpan.FromSeconds(30), progress);

                // The new result is appended to that exe's list, which is created on first use,
                // and saved at once rather than through the debounce.
                if (!AppSettings.Current.FpsResults.TryGetValue(r.Profile.Exe, out var list))
                    AppSettings.Current.FpsResults[r.Profile.Exe] = list = new List<FpsResult>();
                list.Add(result);
                AppSettings.Current.Save();
                FpsStatus.Text = Loc.F("Fertig: Ø {0:0} FPS, 1 % Low {1:0} ({2:N0} Bilder in {3:0} s).",
                    result.Avg, result.Low1, result.Frames, result.Seconds);
                Tray.Notify("FPS-Test fertig", $"{r.Name}: Ø {result.Avg:0} FPS · 1 % Low {result.Low1:0}");
                RenderFps();
            }
            catch (Exception ex)
            {
                // A failed measurement only shows the exception text in the status line; nothing
                // is stored.
                FpsStatus.Text = Loc.T(ex.Message);
            }
            finally
            {
                _measuring = false;
                // The button is re-enabled only when elevated, matching the constructor.
                FpsStart.IsEnabled = Admin.IsElevated;
            }
        }

        void FpsReset_Click(object sender, RoutedEventArgs e)
        {
            if (FpsRow is not { } r) return;
            // Removing the key drops every stored result for the game, baseline included, so the
            // next measurement becomes the new baseline.
            AppSettings.Current.FpsResults.Remove(r.Profile.Exe);
            AppSettings.Current.Save();
            FpsStatus.Text = "";
            RenderFps();
        }

        // ---------- laufende Spiele ----------

        void PollRunning()
        {
            // Takes a fresh snapshot of process names on each call and matches rows by exe file
            // name without extension, ignoring case.
            var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in Process.GetProcesses())
                using (p) running.Add(p.ProcessName);
            bool changed = false, lastPlayedUpdated = false;
            foreach (var r in _rows)
            {
                bool on = running.Contains(Path.GetFileNameWithoutExtension(r.Profile.Exe));
                if (on != r.IsRunning) changed = true;   // Sortierung/Glow nachziehen
                r.IsRunning = on;
                // Boosted means this row's profile is the one the watcher currently reports as
                // active.
                r.IsBoosted = _watcher.Active == r.Profile;
                if (on)
                {
                    // „Zuletzt gespielt“ höchstens alle 5 Minuten auffrischen.
                    if (r.Profile.LastPlayed is { } lp && DateTime.Now - lp <= TimeSpan.FromMinutes(5)) continue;
                    // A game last stamped 3 minutes ago is skipped, while one stamped 6 minutes
                    // ago gets the current time. The write goes straight to the profile, so
                    // RefreshSummary announces it.
                    r.Profile.LastPlayed = DateTime.Now;
                    r.RefreshSummary();
                    lastPlayedUpdated = true;
                }
            }
            // Stamps are saved through the debounce, not on every poll.
            if (lastPlayedUpdated) { _saveDebounce.Stop(); _saveDebounce.Start(); }
            // The view is rebuilt only when some row started or stopped running, and only after
            // ApplyView has set ItemsSource once.
            if (changed && ProfileList.ItemsSource != null) ApplyView();
        }

        /// <summary>
        /// Trimmed search text; an empty string shows all rows.
        /// </summary>
        string _search = "";
        /// <summary>Suche + Sortierung, jederzeit neu aufbaubar. Laufende Spiele immer oben.</summary>
        void ApplyView()
        {
            if (ProfileList == null) return;            // vor InitializeComponent noch nicht vorhanden
            IEnumerable<ProfileRow> view = _rows;
            if (_search.Length > 0) view = view.Where(r =>
                r.Name.Contains(_search, StringComparison.CurrentCultureIgnoreCase) ||
                r.Profile.Exe.Contains(_search, StringComparison.OrdinalIgnoreCase));

            var cmp = StringComparer.CurrentCultureIgnoreCase;
            // Running games always come first; the rest depends on the sort buttons. By name sorts
            // alphabetically. By recent play puts never-played games last through
            // DateTime.MinValue, with ties by name. The default puts enabled profiles first, then
            // the most recently played, then sorts by name.
            var ordered = view.OrderByDescending(r => r.IsRunning);   // läuft gerade → nach oben
            view = (SortName?.IsChecked == true) ? ordered.ThenBy(r => r.Name, cmp)
                 : (SortRecent?.IsChecked == true) ? ordered.ThenByDescending(r => r.Profile.LastPlayed ?? DateTime.MinValue).ThenBy(r => r.Name, cmp)
                                                   : ordered.ThenByDescending(r => r.Enabled)
                                                            .ThenByDescending(r => r.Profile.LastPlayed ?? DateTime.MinValue)
                                                            .ThenBy(r => r.Name, cmp);
            var list = view.ToList();
            Fx.ResetStagger();
            ProfileList.ItemsSource = list;
            // The no-match hint appears only when a search filters out every row, not when there
            // are no profiles at all.
            NoMatch.Visibility = list.Count == 0 && _rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        void ProfileSort_Changed(object sender, RoutedEventArgs e) => ApplyView();

        /// <summary>„Spielt es flüssig?"-Schnelltest – springt ins Stotter-Tab.</summary>
        void Stutter_Click(object sender, RoutedEventArgs e) => (Application.Current.MainWindow as MainWindow)?.ShowStutterCheck();

        void ProfileSearch_Changed(object sender, TextChangedEventArgs e)
        {
            // Leading and trailing spaces are ignored, so a search of only spaces shows all rows.
            _search = ProfileSearch.Text.Trim();
            ApplyView();
        }

        void UpdateStatus()
        {
            // Three states set the colour and text: a game is being boosted (Good), at least one
            // profile is waiting (AccentBright), or nothing is enabled (Faint).
            var active = _watcher.Active;
            int profiles = _rows.Count(r => r.Enabled);
            var dotBrush = (System.Windows.Media.Brush)FindResource(active != null ? "Good" : profiles > 0 ? "AccentBright" : "Faint");
            StatusDot.Fill = StatusPulse.Fill = dotBrush;
            if (active != null)
            {
                StatusTitle.Text = Loc.F("Boost aktiv: {0}", active.Name);
                StatusSub.Text = Loc.T("Wird zurückgesetzt, sobald du das Spiel beendest.");
            }
            else if (profiles > 0)
            {
                StatusTitle.Text = Loc.T("Bereit – wartet auf ein Spiel");
                // The singular form is used for exactly one profile.
                StatusSub.Text = Loc.F(profiles == 1 ? "{0} Profil aktiv" : "{0} Profile aktiv", profiles);
            }
            else
            {
                StatusTitle.Text = Loc.T("Kein Profil aktiv");
                StatusSub.Text = Loc.T("Schalte unten ein Spiel ein.");
            }
            // Puls wird erst lebendig, wenn etwas wartet/aktiv ist
            var st = (System.Windows.Media.ScaleTransform)StatusPulse.RenderTransform;
            if (active != null || profiles > 0)
            {
                // The pulse grows from 1 to 2.2 times its size while fading from 0.5 to 0 opacity
                // over 1.6 s, repeating forever. Driving X and Y with the same animation keeps the
                // scale uniform.
                var scaleAnim = new System.Windows.Media.Animation.DoubleAnimation(1, 2.2, TimeSpan.FromSeconds(1.6))
                {
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                    EasingFunction = Fx.EaseOut
                };
                System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(scaleAnim, 30);   // 30 fps reichen → halbe CPU
                st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleAnim);
                st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleAnim);
                StatusPulse.BeginAnimation(OpacityProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0.5, 0, TimeSpan.FromSeconds(1.6))
                    { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
            }
            else
            {
                // Passing null removes the animations, so the pulse stops.
                st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
                st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
                StatusPulse.BeginAnimation(OpacityProperty, null);
            }
            // Ends with a poll, so every status refresh also updates the running and boosted
            // flags.
            PollRunning();
        }

        void UpdateCounter()
        {
            // Counts enabled rows, then refreshes the header, which uses the same count.
            ProfileCounter.Text = Loc.F("{0} aktiv", _rows.Count(r => r.Enabled));
            UpdateStatus();
        }

        void Background_Click(object sender, RoutedEventArgs e)
        {
            // These toggles save immediately rather than through the debounce.
            AppSettings.Current.RunInBackground = BackgroundToggle.IsChecked == true;
            AppSettings.Current.Save();
        }

        void Autostart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The system autostart entry is changed first; the setting is stored only if that
                // succeeds.
                Tray.SetAutostart(AutostartToggle.IsChecked == true);
                AppSettings.Current.StartWithWindows = AutostartToggle.IsChecked == true;
                AppSettings.Current.Save();
            }
            catch (Exception ex)
            {
                // On failure the toggle is reset from the actual system state, so it never shows a
                // value that was not applied.
                AutostartToggle.IsChecked = Tray.IsAutostart();
                MainWindow.ShowToast(ex.Message, ToastKind.Error);
            }
        }

        void Notify_Click(object sender, RoutedEventArgs e)
        {
            AppSettings.Current.BoostNotifications = NotifyToggle.IsChecked == true;
            AppSettings.Current.Save();
        }

        void AddGame_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Spiel (*.exe)|*.exe", Title = Loc.T("Spiel auswählen") };
            if (dlg.ShowDialog() != true) return;
            // Profiles are identified by bare exe file name, ignoring case, so an exe with the
            // same file name in another folder is rejected as a duplicate.
            var exe = Path.GetFileName(dlg.FileName);
            if (AppSettings.Current.Profiles.Any(p => p.Exe.Equals(exe, StringComparison.OrdinalIgnoreCase)))
            { MainWindow.ShowToast(Loc.F("Für {0} gibt es schon ein Profil.", exe), ToastKind.Info); return; }

            // Titel aus den Dateiinformationen – bei der exe, nicht beim Ordner/Launcher.
            string name;
            try
            {
                // The display name prefers the file's product name, then its description, then the
                // file name. For example, foo.exe with neither field set becomes "foo", and a file
                // whose version info cannot be read also falls back to its file name.
                var fvi = FileVersionInfo.GetVersionInfo(dlg.FileName);
                name = !string.IsNullOrWhiteSpace(fvi.ProductName) ? fvi.ProductName.Trim()
                     : !string.IsNullOrWhiteSpace(fvi.FileDescription) ? fvi.FileDescription.Trim()
                     : Path.GetFileNameWithoutExtension(exe);
            }
            catch { name = Path.GetFileNameWithoutExtension(exe); }

            // ExePath keeps the full path, while Exe holds the file name used for matching.
            var p = new GameProfile { Name = name, Exe = exe, ExePath = dlg.FileName, IsCustom = true };
            AppSettings.Current.Profiles.Add(p);
            var row = new ProfileRow(p);
            _ = row.LoadArtAsync();
            row.SettingsChanged += () => { _saveDebounce.Stop(); _saveDebounce.Start(); UpdateCounter(); };
            // The row goes to the top and is switched on through its setter, which fires
            // SettingsChanged: the save debounce restarts and the counter and status update.
            _rows.Insert(0, row); row.Enabled = true;
            // Inserting at index 0 shifts every existing row down by one, so the old FPS selection
            // is kept by adding 1 to its index before the picker is rebuilt. With no selection
            // (-1), the new game becomes selected.
            var fpsSel = FpsGame.SelectedIndex + 1; FpsGame.ItemsSource = _rows.Select(x => x.Name).ToList(); FpsGame.SelectedIndex = fpsSel;
            Fx.ResetStagger();
            ApplyView();
            // Also saved immediately, so the new profile does not wait for the debounce.
            AppSettings.Current.Save();
            MainWindow.ShowToast(Loc.F("{0} hinzugefügt.", name), ToastKind.Success);
        }

        void Remove_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not ProfileRow r) return;
            // Disabling through the setter restores the process priority if it was raised, and
            // fires SettingsChanged like a user toggle.
            if (r.Enabled) r.Enabled = false;   // gibt das Spiel sauber frei
            AppSettings.Current.Profiles.Remove(r.Profile);
            // The selected row is captured before removal because removing shifts the indices. If
            // the removed game was the one selected, the picker falls back to the first entry.
            var fpsKeep = FpsRow == r ? null : FpsRow;
            _rows.Remove(r);
            FpsGame.ItemsSource = _rows.Select(x => x.Name).ToList(); FpsGame.SelectedIndex = fpsKeep != null ? _rows.IndexOf(fpsKeep) : 0;
            ApplyView();
            AppSettings.Current.Save();
            // Refreshes the counter and header even when the removed profile was already disabled.
            UpdateCounter();
        }

        /// <summary>Vom Dashboard-Link: erstes Profil einschalten und zu den Profilen scrollen.</summary>
        public void ScrollToProfiles()
        {
            // Goes through the row like a click, so SettingsChanged saves and updates the counter.
            if (_rows.Count > 0 && !_rows[0].Profile.Enabled)
            { _rows[0].Vibrance = 75; _rows[0].Enabled = true; Fx.ResetStagger(); ApplyView(); }
            // The scroll happens whether or not a profile was switched on.
            Scroller.ScrollToVerticalOffset(700);
        }
    }
}
