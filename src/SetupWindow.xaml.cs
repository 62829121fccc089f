/*
 * Runs one window as either installer or uninstaller, chosen by the Mode passed to the
 * constructor. The constructor fills the shared title, subtitle and two option checkboxes with
 * mode-specific text, so Opt1 and Opt2 mean different things per mode. Main_Click reads the
 * options, runs the job on a worker thread and swaps the options panel for a progress panel and
 * then a done panel. A further click in the done state launches the installed program or closes.
 * _busy blocks re-entry and closing while work runs, and _done changes what the main button does.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using PcOptimizer.Core;

namespace PcOptimizer;

/// <summary>
/// Der Installer und Deinstaller in einem – beides kommt aus derselben EXE.
/// </summary>
public partial class SetupWindow : Window
{
	public enum Mode { Install, Uninstall }

	readonly Mode _mode;
	/// <summary>
	/// Set from the return value of Installer.Install; after an uninstall it stays null, so the
	/// done-state click only closes.
	/// </summary>
	string? _installedExe;
	/// <summary>
	/// _busy is checked by Close_Click and Main_Click while work runs; _done turns the next main
	/// click into launch-or-close.
	/// </summary>
	bool _done, _busy;

	public SetupWindow(Mode mode)
	{
		_mode = mode;
		InitializeComponent();
		// Corner rounding needs the native window handle, which exists only from SourceInitialized
		// on, not yet in the constructor.
		SourceInitialized += (_, _) => Native.RoundCorners(new WindowInteropHelper(this).Handle);
		Loaded += (_, _) => Animate();

		VersionText.Text = "Nyra · v" + Services.UpdateService.Current.ToString(3);

		if (mode == Mode.Install)
		{
			var installed = Installer.InstalledVersion();
			// With no installed version the title offers install, with an older one update, and
			// with an equal or newer one reinstall.
			HeadTitle.Text = Loc.T(installed == null ? "Nyra installieren" : installed < Services.UpdateService.Current ? "Nyra aktualisieren" : "Nyra neu installieren");
			Sub.Text = installed == null
				? Loc.T("Mehr FPS, weniger Ruckler, ein aufgeräumter PC – in einer Minute eingerichtet.")
				: Loc.F("Installiert ist Version {0}. Deine Einstellungen und Profile bleiben erhalten.", installed.ToString(3));
			Opt1Title.Text = Loc.T("Desktop-Verknüpfung");
			Opt1Sub.Text   = Loc.T("Nyra zusätzlich zum Startmenü auf dem Desktop.");
			Opt2Title.Text = Loc.T("Mit Windows starten");
			Opt2Sub.Text   = Loc.T("Unsichtbar im Infobereich – sonst greift der Game-Boost nicht automatisch.");
			// An update keeps the current autostart state, while a fresh install preselects it.
			Opt2.IsChecked = installed == null || Tray.IsAutostart();   // frische Installation: an
			// An existing install folder wins over the default, since the install step also
			// targets that folder.
			PathText.Text  = Installer.InstalledDir() ?? Installer.DefaultDir;
			MainButton.Content = Loc.T(installed == null ? "Installieren" : "Aktualisieren");
		}
		else
		{
			HeadTitle.Text = Loc.T("Nyra deinstallieren");
			Sub.Text       = Loc.T("Schade, dass du gehst. Nyra kann vorher alles zurückstellen, was es geändert hat.");
			Opt1Title.Text = Loc.T("Alle Änderungen zurücksetzen");
			Opt1Sub.Text   = Loc.T("Tweaks, Dienste und Energieplan wie vor Nyra.");
			Opt2Title.Text = Loc.T("Einstellungen und Profile löschen");
			Opt2Sub.Text   = Loc.T("Aus = bei einer Neuinstallation ist alles wieder da.");
			Opt2.IsChecked = false;
			// Without a recorded install folder, the folder of the running EXE is shown instead.
			PathText.Text  = Installer.InstalledDir() ?? Path.GetDirectoryName(Environment.ProcessPath)!;
			MainButton.Content = Loc.T("Deinstallieren");
			MainButton.Style   = (Style)FindResource("DangerGhostButton");
		}
	}

	// Die kleine Einführung: das Logo federt herein, die Lichter driften – einmal, kurz, und
	// reagiert auf nichts, was der Nutzer gerade tut.
	void Animate()
	{
		var pop = new DoubleAnimation(0.7, 1, TimeSpan.FromMilliseconds(700)) { EasingFunction = Controls.Fx.Spring };
		LogoScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
		LogoScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
		Drift(GlowAT, 140, 90, 9);
		Drift(GlowBT, -150, -80, 11);

		foreach (var el in new FrameworkElement[] { Head, OptionsBox })
			Controls.Fx.PlayEnter(el);
	}

	static void Drift(TranslateTransform t, double dx, double dy, double sec)
	{
		t.BeginAnimation(TranslateTransform.XProperty, Ease(dx, sec));
		// Y runs 1.3 times longer than X, e.g. 9 s against 11.7 s, so the two axes drift out of
		// phase instead of moving along one straight line.
		t.BeginAnimation(TranslateTransform.YProperty, Ease(dy, sec * 1.3));
	}
	static DoubleAnimation Ease(double to, double s)
	{
		var a = new DoubleAnimation(0, to, TimeSpan.FromSeconds(s))
		{
			AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
			EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
		};
		// Caps these endless background animations at 30 frames per second to keep their rendering
		// cost low.
		Timeline.SetDesiredFrameRate(a, 30);
		return a;
	}

	/// <summary>Rendert das Fenster in eine PNG – interner Prüflauf, kein Teil des Produkts.</summary>
	public static async Task SnapshotAsync(Mode mode, string file, bool done = false)
	{
		// Off-screen, nicht am Desktop: kein für Sekunden aufblitzender Installer-Dialog.
		var w = new SetupWindow(mode) { WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000,
			ShowActivated = false, ShowInTaskbar = false };
		w.Show();
		if (done)
		{
			w.OptionsBox.Visibility = Visibility.Collapsed;
			w.DoneBox.Visibility    = Visibility.Visible;
			w.DoneText.Text         = Loc.T("Nyra ist bereit.");
			w.MainButton.Content    = Loc.T("Nyra starten");
			w.SecondaryButton.Visibility = Visibility.Collapsed;
		}
		// Gives the entry animations time to play, such as the 700 ms logo pop, before the window
		// is captured.
		await Task.Delay(1500);
		w.UpdateLayout();
		var dpi = VisualTreeHelper.GetDpi(w);
		// Pixel size is layout size times DPI scale, e.g. 500 units wide at 150 % gives 750
		// pixels.
		var b = new System.Windows.Media.Imaging.RenderTargetBitmap(
			(int)(w.ActualWidth * dpi.DpiScaleX), (int)(w.ActualHeight * dpi.DpiScaleY),
			dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
		b.Render(w);
		var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
		png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(b));
		using (var fs = File.Create(file)) png.Save(fs);
		w.Close();
	}

	void Close_Click(object sender, RoutedEventArgs e) { if (!_busy) Close(); }

	async void Main_Click(object sender, RoutedEventArgs e)
	{
		if (_busy) return;

		if (_done)
		{
			if (_installedExe != null)
				Process.Start(new ProcessStartInfo(_installedExe) { UseShellExecute = false });
			Close();
			return;
		}

		_busy = true;
		OptionsBox.Visibility = Visibility.Collapsed;
		ProgressBox.Visibility = Visibility.Visible;
		MainButton.IsEnabled = SecondaryButton.IsEnabled = false;
		CloseX.IsEnabled = false;
		// Checkbox states are read here on the UI thread, because the work below runs on Task.Run.
		bool o1 = Opt1.IsChecked == true, o2 = Opt2.IsChecked == true;

		// A Progress created on the UI thread posts each report back to it, so StepText can be
		// updated from the worker; texts are localized as they arrive.
		IProgress<string> step = new Progress<string>(s => StepText.Text = Loc.T(s));
		try
		{
			if (_mode == Mode.Install)
			{
				// Aktualisieren = immer an die Stelle, wo Nyra schon ist.
				var dir = Installer.InstalledDir() ?? Installer.DefaultDir;
				// Runs off the UI thread so the window keeps animating; the returned path is later
				// used for autostart registration and launch.
				_installedExe = await Task.Run(() => Installer.Install(new Installer.Options(dir, o1, o2, true), step));
				AppSettings.Current.StartWithWindows = o2;
				// Hintergrund-Option nur mitgehen lassen, wenn er wirklich regeln soll.
				if (o2) AppSettings.Current.RunInBackground = true;
				AppSettings.Current.Save();

				// Ohne Autostart: Registrierung bereinigen. Registrieren uebernimmt die installierte EXE selbst.
				if (!o2) await Task.Run(() => Tray.SetAutostart(false));
				else await Task.Run(() =>
				{
					// Registration is left to the installed EXE; the wait of up to 15 s lets it
					// finish before the done panel appears, and a timeout is not treated as an
					// error.
					var p = Process.Start(new ProcessStartInfo(_installedExe!, "--register-autostart") { UseShellExecute = false });
					return p?.WaitForExit(15000);
				});

				DoneText.Text = Loc.T("Nyra ist bereit.");
				MainButton.Content = Loc.T("Nyra starten");
			}
			else
			{
				step.Report("Wird entfernt …");
				await Task.Run(() => Installer.Uninstall(o1, o2));
				DoneText.Text      = Loc.T("Nyra wurde entfernt.");
				MainButton.Content = Loc.T("Schließen");
			}

			ProgressBox.Visibility = Visibility.Collapsed;
			DoneBox.Visibility     = Visibility.Visible;
			Controls.Fx.PlayEnter(DoneBox);
			_done = true;
			MainButton.Style = (Style)FindResource("PrimaryButton");
			MainButton.IsEnabled = true;
			SecondaryButton.Visibility = Visibility.Collapsed;
		}
		catch (Exception ex)
		{
			App.Log(ex);
			ProgressBox.Visibility = Visibility.Collapsed;
			OptionsBox.Visibility  = Visibility.Visible;
			// On failure the options come back and the subtitle shows the message, so the user can
			// change choices and try again.
			Sub.Text = Loc.T("Fehler: ") + Loc.T(ex.Message);
			Sub.Foreground = (System.Windows.Media.Brush)FindResource("Bad");
			MainButton.IsEnabled = SecondaryButton.IsEnabled = true;
		}
		finally { _busy = false; CloseX.IsEnabled = true; }
	}
}
