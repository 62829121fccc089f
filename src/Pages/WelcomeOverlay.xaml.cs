/*
 * Shows a one-time first-run dialog in which both buttons lead to Finish. Finish stores the
 * autostart choice, optionally creates a restore point and marks the welcome as done. It then
 * fades out and passes the chosen button to the caller as true for Go and false for Later. The
 * settings work is the same for both buttons. When AppSettings is read-only, nothing is written
 * and the dialog just closes.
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
/// Einmaliger Erststart-Dialog. Angeboten wird nur das, was das System wirklich ändert
/// und wo die Wahl beim Nutzer liegen muss: Autostart und Wiederherstellungspunkt.
/// Beides standardmäßig an, beides abwählbar.
/// </summary>
public partial class WelcomeOverlay : UserControl
{
    private readonly Action<bool> _close;
    /// <summary>
    /// Makes Finish ignore a second click that arrives during its awaits.
    /// </summary>
    private bool _busy;

    public WelcomeOverlay(Action<bool> close)
    {
        InitializeComponent();
        _close = close;
        Autostart.IsChecked = true;

        Loaded += (_, _) =>
        {
            Dim.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)));
            var sa = new DoubleAnimation(0.96, 1, TimeSpan.FromMilliseconds(520)) { EasingFunction = Fx.Spring };
            DialogScale.BeginAnimation(ScaleTransform.ScaleXProperty, sa);
            DialogScale.BeginAnimation(ScaleTransform.ScaleYProperty, sa);
            Dialog.TrackFor(600);
        };
    }

    private async void Go_Click(object sender, RoutedEventArgs e) => await Finish(true);
    private async void Later_Click(object sender, RoutedEventArgs e) => await Finish(false);

    private async Task Finish(bool optimize)
    {
        if (_busy) return;
        _busy = true;
        // Neither button is enabled again, since the dialog always closes at the end of Finish.
        GoButton.IsEnabled = LaterButton.IsEnabled = false;
        try
        {
            if (!AppSettings.ReadOnly)
            {
                // erst die Einstellung, dann der Registry-Eintrag im Hintergrund
                bool auto = Autostart.IsChecked == true;
                AppSettings.Current.StartWithWindows = auto;
                // The OR only ever turns background mode on; unchecking autostart leaves an
                // earlier true in place.
                AppSettings.Current.RunInBackground |= auto;
                await Task.Run(() => Tray.SetAutostart(auto));

                if (RestorePoint.IsChecked == true)
                {
                    Status.Text = "Erstelle Wiederherstellungspunkt …".T();
                    // A failed restore point shows a toast and Finish continues, so WelcomeDone is
                    // still saved.
                    try { await Task.Run(TweakService.CreateRestorePoint); }
                    catch (Exception ex) { MainWindow.ShowToast(ex.Message.T(), ToastKind.Error); }
                }

                // Set last, so if an earlier step throws, the outer catch logs it, nothing is
                // saved and the dialog still closes.
                AppSettings.Current.WelcomeDone = true;
                AppSettings.Current.Save();
            }
        }
        catch (Exception ex) { App.Log(ex); }

        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(220));
        fade.Completed += (_, _) => _close(optimize);
        Dim.BeginAnimation(OpacityProperty, fade);
    }
}
