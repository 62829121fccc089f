using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PcOptimizer.Controls;
using PcOptimizer.Core;
using PcOptimizer.Pages;
using PcOptimizer.Services;

namespace PcOptimizer;

/// <summary>
/// The shell: navigation, page host, overlays, toasts, intro and the ambient glows. With
/// dockToTray it also owns the tray icon and starts the background parts of a normal run.
/// </summary>
public partial class MainWindow : Window
{
	readonly bool _dock;
	readonly GameWatcher _watcher;
	readonly Dictionary<string, Func<FrameworkElement>> _make;
	// Pages are built on first visit and kept: they load their data once and keep it.
	readonly Dictionary<string, FrameworkElement> _pages = new();
	readonly Storyboard _ambient = new();
	DispatcherTimer? _hourly;
	UpdateInfo? _update;
	DateTime _updateChecked;
	bool _exiting, _cleaned, _welcomeShown;

	public SystemMonitor Monitor { get; }

	public MainWindow(bool dockToTray)
	{
		_dock = dockToTray;
		InitializeComponent();
		Monitor = new SystemMonitor();
		Monitor.Start();
		_watcher = new GameWatcher();
		// The saved desktop saturation first: a game that already runs is boosted after it.
		if (_dock && !AppSettings.ReadOnly && AppSettings.Current.DesktopVibrance is int v && Vibrance.IsSupported)
			try { Vibrance.SetPercent(v); } catch (Exception ex) { App.Log(ex); }
		_watcher.Start();
		_make = new()
		{
			["dashboard"] = () => new DashboardPage(Monitor), ["games"] = () => new GamesPage(_watcher),
			["graphics"] = () => new GraphicsPage(), ["tweaks"] = () => new TweaksPage(),
			["cleanup"] = () => new CleanupPage(), ["startup"] = () => new StartupPage(),
			["services"] = () => new ServicesPage(), ["programs"] = () => new ProgramsPage(),
		};
		NavDashboard.IsChecked = true;
		StartAmbient();

		// With --tray the window is never shown and Loaded never fires, so the icon is made here.
		if (_dock) Tray.CreateIcon(OpenFromTray, () => { OpenFromTray(); Navigate("programs"); Page<ProgramsPage>("programs").ShowUpdatesTab(); }, ExitApp);
		if (!_dock || AppSettings.ReadOnly) return;

		AdminButton.Visibility = Admin.IsElevated ? Visibility.Collapsed : Visibility.Visible;
		_hourly = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
		_hourly.Tick += (_, _) => Hourly();
		_hourly.Start();
		Hourly();
	}

	// ---------- pages and navigation ----------

	FrameworkElement Page(string key) => _pages.TryGetValue(key, out var p) ? p : _pages[key] = _make[key]();
	T Page<T>(string key) => (T)(object)Page(key);

	void Nav_Checked(object sender, RoutedEventArgs e) => Host.Content = Page((string)((FrameworkElement)sender).Tag);

	/// <summary>Keys as StutterCheck's Finding.GoTo hands them over ("cleanup", "games").</summary>
	void Navigate(string key)
	{
		foreach (var rb in NavBar.Children.OfType<RadioButton>())
			if ((string)rb.Tag == key) rb.IsChecked = true;
	}

	// ---------- overlays ----------

	// Overlays never remove themselves: they call done after their fade-out, which detaches them
	// (so Unloaded stops their timers) and only then runs the caller's follow-up.
	void Overlay(Func<Action, UIElement> create, Action? after)
	{
		UIElement? el = null;
		el = create(() =>
		{
			if (el == null || !Overlays.Children.Contains(el)) return;
			Overlays.Children.Remove(el);
			after?.Invoke();
		});
		Overlays.Children.Add(el);
	}

	public void ShowOverlay(Func<Action, UIElement> create, Func<Task>? onClosed) =>
		Overlay(create, onClosed == null ? null : new Action(async () => await onClosed()));

	public void ShowOptimizer(ScoreReport report, Action onClosed) => Overlay(done => new OptimizeOverlay(report, done), onClosed);

	public void ShowStutterCheck() => Overlay(done => new StutterOverlay(done, Navigate), null);

	void MaybeWelcome()
	{
		if (!_dock || AppSettings.ReadOnly || AppSettings.Current.WelcomeDone || _welcomeShown) return;
		_welcomeShown = true;
		bool optimize = false;
		Overlay(done => new WelcomeOverlay(o => { optimize = o; done(); }), () =>
		{
			if (!optimize) return;
			// The Dashboard must be shown first: its analysis only starts on Loaded.
			Navigate("dashboard");
			_ = Page<DashboardPage>("dashboard").OpenOptimizerWhenReadyAsync();
		});
	}

	// ---------- toasts ----------

	public static void ShowToast(string message, ToastKind kind = ToastKind.Info) =>
		(Application.Current?.MainWindow as MainWindow)?.Toast(message, kind);

	public void Toast(string message, ToastKind kind)
	{
		try
		{
			var brush = TryFindResource(kind switch
			{
				ToastKind.Success => "Good", ToastKind.Warning => "Warn", ToastKind.Error => "Bad", _ => "AccentBright",
			}) as Brush;
			var t = new Border
			{
				Background = new SolidColorBrush(Color.FromRgb(0x16, 0x18, 0x21)), BorderBrush = brush,
				BorderThickness = new Thickness(3, 0, 0, 0), CornerRadius = new CornerRadius(10),
				Padding = new Thickness(16, 10, 16, 10), Margin = new Thickness(0, 8, 0, 0), MaxWidth = 460, Opacity = 0,
				Child = new TextBlock { Text = Loc.T(message), TextWrapping = TextWrapping.Wrap },
			};
			// One timeline: fade in, hold, fade out; removed when it ends.
			var life = new DoubleAnimationUsingKeyFrames();
			life.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
			life.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4))));
			life.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4.4))));
			life.Completed += (_, _) => Toasts.Children.Remove(t);
			Toasts.Children.Add(t);
			t.BeginAnimation(OpacityProperty, life);
		}
		catch (Exception ex) { App.Log(ex); }
	}

	// ---------- intro and ambient ----------

	public void PlaySplash() => _ = SplashAsync();

	async Task SplashAsync()
	{
		Splash.Visibility = Visibility.Visible;
		var pop = new DoubleAnimation(0.7, 1, TimeSpan.FromMilliseconds(700)) { EasingFunction = Fx.Spring };
		SplashScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
		SplashScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
		Splash.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(400)));
		await Task.Delay(1100);
		Splash.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(350)));
		Shell.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(450)));
		await Task.Delay(450);
		Splash.Visibility = Visibility.Collapsed;
		// Local value first, then drop the animation, so the shell does not stay held by it.
		Shell.Opacity = 1;
		Shell.BeginAnimation(OpacityProperty, null);
		MaybeWelcome();
	}

	void StartAmbient()
	{
		// X, Y and rotation use unrelated periods (Y 1.3 × X as in the setup), so the glows trace a
		// loop that never repeats within seconds.
		void Add(DependencyObject target, DependencyProperty p, double to, double sec)
		{
			var a = new DoubleAnimation(0, to, TimeSpan.FromSeconds(sec))
			{
				AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
				EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
			};
			// Direct targets: no name lookup in the window's namescope.
			Storyboard.SetTarget(a, target);
			Storyboard.SetTargetProperty(a, new PropertyPath(p));
			_ambient.Children.Add(a);
		}
		Add(AmbientT, TranslateTransform.XProperty, 120, 9);
		Add(AmbientT, TranslateTransform.YProperty, 80, 11.7);
		Add(AmbientR, RotateTransform.AngleProperty, 14, 17);
		// Capped at 30 fps: this loop runs forever in the background.
		Timeline.SetDesiredFrameRate(_ambient, 30);
		_ambient.Begin(this, true);
	}

	public (double X, double Y, double Rot) AmbientSample() => (AmbientT.X, AmbientT.Y, AmbientR.Angle);

	public void SetAmbient(bool on)
	{
		if (on) _ambient.Resume(this); else _ambient.Pause(this);
	}

	// ---------- background parts of a normal run ----------

	// Hourly: the daily desktop tidy and the daily update check.
	async void Hourly()
	{
		var s = AppSettings.Current;
		if (s.DesktopAutoTidy && !(s.DesktopLastAutoTidy is DateTime last && DateTime.Now - last < TimeSpan.FromDays(1)))
		{
			try
			{
				await Task.Run(() => DesktopTidy.Tidy(DesktopTidy.Scan(s.DesktopIncludePublic, s.DesktopCleanBroken)));
				s.DesktopLastAutoTidy = DateTime.Now;
				s.Save();
			}
			catch (Exception ex) { App.Log(ex); }
		}
		if (_update != null || DateTime.Now - _updateChecked < TimeSpan.FromDays(1)) return;
		_updateChecked = DateTime.Now;
		if (await UpdateService.CheckAsync() is not { } info) return;
		_update = info;
		UpdateText.Text = Loc.F("Version {0} ist da.", info.Version.ToString(3))
			+ string.Concat(info.Notes.Select(n => "\n• " + n));
		UpdateBox.Visibility = Visibility.Visible;
	}

	async void Update_Click(object sender, RoutedEventArgs e)
	{
		if (_update == null) return;
		UpdateButton.IsEnabled = false;
		try
		{
			var file = await UpdateService.DownloadAsync(_update, new Progress<double>(p => UpdateButton.Content = $"{p:P0}"));
			// On the UI thread: ApplyAndRestart releases the mutex, which only its owner thread can.
			UpdateService.ApplyAndRestart(file, toTray: !IsVisible);
			// The new process waits only ~5 s for the mutex, so this one leaves at once.
			ExitApp();
		}
		catch (Exception ex)
		{
			App.Log(ex);
			Toast(ex.Message, ToastKind.Error);
			UpdateButton.Content = Loc.T("Jetzt aktualisieren");
			UpdateButton.IsEnabled = true;
		}
	}

	void Admin_Click(object sender, RoutedEventArgs e) => Admin.RestartElevated(ExitApp);

	// ---------- tray, closing, exit ----------

	void OpenFromTray()
	{
		Show();
		if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
		Activate();
		MaybeWelcome();
	}

	public void HideToTray() => Hide();

	protected override void OnClosing(CancelEventArgs e)
	{
		base.OnClosing(e);
		if (!_dock || _exiting || !AppSettings.Current.RunInBackground) return;
		e.Cancel = true;
		HideToTray();
		if (AppSettings.Current.TrayHintShown || AppSettings.ReadOnly) return;
		Tray.Notify("Nyra läuft weiter", "Nyra arbeitet im Infobereich weiter. Beenden über das Symbol dort.");
		AppSettings.Current.TrayHintShown = true;
		AppSettings.Current.Save();
	}

	protected override void OnClosed(EventArgs e)
	{
		_exiting = true;
		CleanUp();
		base.OnClosed(e);
	}

	void CleanUp()
	{
		if (_cleaned) return;
		_cleaned = true;
		_hourly?.Stop();
		// Stop undoes an active boost, so no game setting outlives the app.
		try { _watcher.Stop(); } catch (Exception ex) { App.Log(ex); }
		Monitor.Dispose();
		// Without this a ghost icon stays in the notification area until the mouse passes over it.
		Tray.DisposeIcon();
	}

	public void ExitApp()
	{
		if (_exiting) return;
		_exiting = true;
		CleanUp();
		Close();
		// A --tray window may never have been shown; OnExplicitShutdown needs the explicit call.
		Application.Current.Shutdown();
	}

	// ---------- dev tools: off-screen pictures ----------

	void ShowOffScreen()
	{
		// Off-screen and not activated: nothing flashes on the desktop during a dev run.
		WindowStartupLocation = WindowStartupLocation.Manual;
		Left = Top = -20000;
		ShowActivated = false;
		ShowInTaskbar = false;
		Show();
	}

	void SavePng(string file)
	{
		UpdateLayout();
		var dpi = VisualTreeHelper.GetDpi(this);
		var b = new RenderTargetBitmap((int)(ActualWidth * dpi.DpiScaleX), (int)(ActualHeight * dpi.DpiScaleY),
			dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
		b.Render(this);
		var png = new PngBitmapEncoder();
		png.Frames.Add(BitmapFrame.Create(b));
		using var fs = File.Create(file);
		png.Save(fs);
	}

	public async Task RunSplashFramesAsync(string dir)
	{
		Directory.CreateDirectory(dir);
		Shell.Opacity = 0;
		ShowOffScreen();
		await Task.Delay(300);
		var play = SplashAsync();
		int i = 0;
		while (!play.IsCompleted)
		{
			SavePng(Path.Combine(dir, $"splash-{i++:00}.png"));
			await Task.Delay(100);
		}
		SavePng(Path.Combine(dir, $"splash-{i:00}.png"));
		Close();
	}

	public async Task RunSnapshotAsync(string dir)
	{
		Directory.CreateDirectory(dir);
		ShowOffScreen();
		int n = 0;
		async Task Shot(string name, int wait = 2500)
		{
			await Task.Delay(wait);
			SavePng(Path.Combine(dir, $"{++n:00}-{name}.png"));
		}
		// The hooks return false until their data has loaded, so they are polled (at most ~30 s).
		async Task Poll(Func<bool> open)
		{
			for (int i = 0; i < 150 && !open(); i++) await Task.Delay(200);
		}
		foreach (var key in NavBar.Children.OfType<RadioButton>().Select(r => (string)r.Tag).ToList())
		{
			Navigate(key);
			await Shot(key);
			switch (Page(key))
			{
				case DashboardPage d:
					await Poll(d.OpenOptimizerForSnapshot);
					await Shot("optimierer");
					Overlays.Children.Clear();
					ShowStutterCheck();
					await Shot("ruckel-check", 10000);
					Overlays.Children.Clear();
					break;
				case GraphicsPage g when NvidiaSettings.IsSupported: g.ShowGlobalTab(); await Shot("grafik-global"); break;
				case TweaksPage t:
					for (int i = 0; i < t.TabNames.Count; i++) { t.SelectTab(i); await Shot("tweaks-" + (i + 1), 1500); }
					break;
				case CleanupPage c:
					c.ShowDesktopTab(); await Shot("aufraeumen-desktop");
					c.ShowGamesTab(); await Shot("aufraeumen-spiele", 5000);
					break;
				case StartupPage st: st.ShowTasksTab(); await Shot("autostart-aufgaben"); break;
				case ProgramsPage p:
					await Poll(p.OpenFirstForSnapshot);
					await Shot("deinstallieren");
					Overlays.Children.Clear();
					break;
			}
		}
		Close();
	}
}
