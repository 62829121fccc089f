/*
 * Lists startup entries and, on demand, scheduled tasks in two tabs, and lets each entry be
 * switched on or off. Reload fetches startup items from StartupService, wraps each in a Row and
 * starts its icon loading in the background. The tasks tab loads ScheduledTasks off the UI thread
 * the first time it is shown and keeps them in _tasks until Refresh clears them. Toggle handlers
 * write the new state to the source, then re-read Enabled so the checkbox and counter show what
 * actually took effect, even after a failure.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PcOptimizer.Controls;
using PcOptimizer.Core;
using PcOptimizer.Services;

namespace PcOptimizer.Pages;

public partial class StartupPage
{
    /// <summary>Ein Eintrag – mit live änderbarem Häkchen. Das Häkchen schreibt direkt an die
    /// Quelle (Registry/Verknüpfung/Task) und macht den Task-Manager-Doppelgänger überflüssig.</summary>
    public sealed class Row : Observable
    {
        private ImageSource? _icon;

        public Row(StartupItem item) => Item = item;

        public StartupItem Item { get; }
        public string Name => Item.Name;
        public string Initial
        {
            get
            {
                // Leading underscores, dots, spaces and braces are skipped, so "_tool" shows "T";
                // a name made only of those characters yields "?".
                var n = Item.Name.TrimStart('_', '.', ' ', '{');
                return n.Length > 0 ? char.ToUpperInvariant(n[0]).ToString() : "?";
            }
        }
        public string Publisher => Item.Publisher;
        public string Source => Loc.T(Item.Source);
        public string Command => Item.Command;
        public bool Enabled => Item.Enabled;

        /// <summary>Aktiver HKLM-Autostart ohne erhöhten Start: nicht anfassen, statt „Zugriff verweigert“.</summary>
        public bool CanChange => !Item.NeedsAdmin || Admin.IsElevated;
        public bool ShowAdminBadge => !CanChange;
        /// <summary>
        /// Checks the disk on every read and is false when the item has no path.
        /// </summary>
        public bool HasFile => Item.FilePath is not null && System.IO.File.Exists(Item.FilePath);
        public string ToggleTip => Loc.T(Enabled ? "Startet mit Windows – klicken zum Deaktivieren" : "Deaktiviert – klicken zum Aktivieren");

        public void Refresh()
        {
            // Enabled and ToggleTip read straight through to Item, so after the service changes
            // Item nobody is notified unless these are raised by hand.
            Raise(nameof(Enabled));
            Raise(nameof(ToggleTip));
        }

        public ImageSource? Icon
        {
            get => _icon;
            private set
            {
                Set(ref _icon, value);
                // ShowInitial is derived from _icon, so it must be raised together with Icon for
                // the letter placeholder to hide once an icon arrives.
                Raise(nameof(ShowInitial));
            }
        }
        public bool ShowInitial => _icon is null;

        /// <summary>
        /// Extraction runs on a pool thread; because this is started from the UI thread, the await
        /// resumes there and the setter raises its notifications on the UI thread.
        /// </summary>
        public async Task LoadIconAsync() => Icon = await Task.Run(() => IconService.FromFile(Item.FilePath, 48));
    }

    public StartupPage()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Loaded fires again whenever the page is shown again, so the list is only read while
            // it is still empty.
            if (_rows.Count == 0) Reload();
        };
    }

    private List<Row> _rows = [];

    private void Reload()
    {
        _rows = StartupService.Load().Select(i => new Row(i)).ToList();
        List.ItemsSource = _rows;
        // Not awaited: rows appear at once with their initial letter and get their icons as each
        // load finishes.
        foreach (var r in _rows) _ = r.LoadIconAsync();          // lädt nach
        // The empty hint belongs to the programs tab only; Tab_Changed hides it for the tasks tab.
        Empty.Visibility = _rows.Count == 0 && TabApps.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // Counts tasks only when the tasks tab is selected and they have loaded; otherwise it
        // counts startup rows.
        Counter.Text = TabTasks.IsChecked == true && _tasks is not null
            ? Loc.F("{0} von {1} aktiv", _tasks.Count(r => r.Enabled), _tasks.Count)
            : Loc.F("{0} von {1} aktiv", _rows.Count(r => r.Enabled), _rows.Count);
    }

    // --- Tabs: Programme oder geplante Aufgaben ---------------------------

    /// <summary>Eine geplante Aufgabe – gleiche Bedienung wie ein Autostart-Eintrag.</summary>
    public sealed class TaskRow : Observable
    {
        public TaskRow(TaskItem t) => Item = t;

        public TaskItem Item { get; }
        public string Name => Item.Name;
        public string Author => Item.Author;
        public string Command => Item.Command;
        /// <summary>
        /// Each comma-separated trigger is translated on its own and then joined again.
        /// </summary>
        public string Triggers => string.Join(", ", Item.Triggers.Split(", ").Select(Loc.T));
        public bool Enabled => Item.Enabled;

        public void Refresh() => Raise(nameof(Enabled));
    }

    /// <summary>
    /// Null means not loaded yet; an empty list means loaded with no tasks, or a failed load.
    /// </summary>
    private List<TaskRow>? _tasks;          // Aufgaben laden Windows langsam – nur auf Abruf

    /// <summary>Von anderen Seiten aufrufbar: auf den Aufgaben-Tab schalten (von Neuheiten hierher).</summary>
    public void ShowTasksTab() => TabTasks.IsChecked = true;

    private async void Tab_Changed(object sender, RoutedEventArgs e)
    {
        // Checked events can fire during InitializeComponent, before the named elements are
        // assigned.
        if (List is null) return;                         // XAML noch nicht fertig
        var tasks = TabTasks.IsChecked == true;
        List.Visibility = tasks ? Visibility.Collapsed : Visibility.Visible;
        TaskList.Visibility = tasks ? Visibility.Visible : Visibility.Collapsed;
        TasksHint.Visibility = tasks ? Visibility.Visible : Visibility.Collapsed;
        Empty.Visibility = Visibility.Collapsed;          // ggf. von der Programme-Ansicht geerbt

        if (tasks && _tasks is null)
        {
            Counter.Text = "…";
            try
            {
                // im Hintergrund – sonst hängt der Seitenwechsel ohne Rückmeldung
                var raw = await Task.Run(ScheduledTasks.Load);
                _tasks = raw.Select(t => new TaskRow(t)).ToList();
            }
            catch (Exception ex)
            {
                // A failure is kept as an empty list, so switching tabs again does not retry until
                // Refresh.
                _tasks = [];
                MainWindow.ShowToast(Loc.T(ex.Message), ToastKind.Error);
            }
            Fx.ResetStagger();
            TaskList.ItemsSource = _tasks;
        }
        UpdateSummary();
    }

    private void TaskToggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb || cb.Tag is not TaskRow row) return;
        // The target state comes from the row rather than the checkbox, which the click has
        // already flipped.
        var want = !row.Enabled;
        try
        {
            ScheduledTasks.SetEnabled(row.Item, want);
            MainWindow.ShowToast(Loc.F(want ? "Aufgabe „{0}“ aktiviert." : "Aufgabe „{0}“ deaktiviert.", row.Name), ToastKind.Success);
        }
        catch (UnauthorizedAccessException)
        {
            MainWindow.ShowToast(Loc.T("Dafür braucht das Tool Admin-Rechte."), ToastKind.Error);
        }
        catch (Exception ex)
        {
            MainWindow.ShowToast(Loc.F("Konnte {0} nicht ändern: {1}", row.Name, ex.Message), ToastKind.Error);
        }
        row.Refresh();
        cb.IsChecked = row.Enabled;
        UpdateSummary();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        Fx.ResetStagger();
        Reload();
        // Clearing the cache and calling the tab handler directly reloads the tasks in the
        // background.
        if (TabTasks.IsChecked == true) { _tasks = null; Tab_Changed(this, e); }
    }

    private void Toggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb || cb.Tag is not Row row) return;

        var want = !row.Enabled;
        try
        {
            StartupService.SetEnabled(row.Item, want);
            MainWindow.ShowToast(want ? Loc.F("{0} startet wieder mit Windows.", row.Name)
                                      : Loc.F("{0} startet nicht mehr mit Windows.", row.Name), ToastKind.Success);
        }
        catch (Exception ex)
        {
            MainWindow.ShowToast(Loc.F("Konnte {0} nicht ändern: {1}", row.Name, ex.Message), ToastKind.Error);
        }
        row.Refresh();
        cb.IsChecked = row.Enabled;      // UI auf den tatsächlichen Zustand
        UpdateSummary();
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is Row row)
            StartupService.OpenLocation(row.Item);
    }
}
