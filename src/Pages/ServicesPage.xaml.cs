/*
 * Shows system services as Row view models that the list binds to. Services load off the UI thread
 * once and are cached in _all. ApplyFilter narrows the cache by the checked tab and the search
 * term, and rebuilds the summary from the full set. Mode changes, suggestions, restores and
 * start/stop go through ServiceManager. Each action reports its outcome as a toast and then calls
 * RefreshAll on the row, on success or failure, so the bound values are read again from the
 * service item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PcOptimizer.Controls;
using PcOptimizer.Core;
using PcOptimizer.Services;

namespace PcOptimizer.Pages;

public partial class ServicesPage
{
    /// <summary>
    /// Gives the mode combo box translated text through ToString while keeping the enum value. As a
    /// record, two entries with the same mode compare equal, so a fresh instance matches the
    /// existing list entry.
    /// </summary>
    public sealed record ModeItem(StartMode Mode)
    {
        public override string ToString() => Mode.ToString().T();
    }

    private List<Row> _all = [];

    public ServicesPage()
    {
        InitializeComponent();
        // Loaded can fire again when the page returns, so services are queried only while the
        // cache is empty.
        Loaded += async (_, _) =>
        {
            if (_all.Count == 0) await Reload();
        };
    }

    private async Task Reload()
    {
        Loading.Visibility = Visibility.Visible;
        // Load runs on a thread-pool thread, and the await comes back to the UI thread before _all
        // and the controls are touched.
        var list = await Task.Run(ServiceManager.Load);
        _all = list.Select(s => new Row(s)).ToList();
        Loading.Visibility = Visibility.Collapsed;
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Events can arrive while the XAML is still being built, before List is assigned.
        if (List is null) return;
        IEnumerable<Row> q = _all;
        // The tips tab keeps rows with a recommendation and the changed tab keeps rows with a
        // backup. Any other tab shows every row.
        if (TabTips.IsChecked == true) q = q.Where(r => r.HasTip);
        else if (TabChanged.IsChecked == true) q = q.Where(r => r.HasBackup);
        var term = Search.Text.Trim();
        // Display names match culture-aware and internal names ordinally, both ignoring case, so
        // "spool" finds the name "Spooler".
        if (term.Length > 0) q = q.Where(r => r.DisplayName.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                                                || r.Name.Contains(term, StringComparison.OrdinalIgnoreCase));
        var rows = q.ToList();
        List.ItemsSource = rows;
        // Counts come from _all, not the filtered rows, so the summary stays the same while
        // filtering.
        var running = _all.Count(r => r.Item.Running);
        Summary.Text = "{0} Dienste, {1} laufen gerade. Jede Änderung wird gesichert und kann rückgängig gemacht werden.".F(_all.Count, running)
            + (Admin.IsElevated ? "" : " Ändern geht nur mit Admin-Rechten.".T());
    }

    private void Filter_Changed(object sender, RoutedEventArgs e) { Fx.ResetStagger(); ApplyFilter(); }
    private void Search_Changed(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void Mode_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores senders that are not a row's combo box and changes that add no item.
        if (sender is not ComboBox { Tag: Row row } cb || e.AddedItems.Count == 0) return;
        // Skips the current mode, which also stops the reset below from calling ChangeMode again.
        if (e.AddedItems[0] is not ModeItem { Mode: var picked } || picked == row.Mode) return;
        ChangeMode(row, picked);
        cb.SelectedItem = row.ModeEntry;   // ein fehlgeschlagenes Ändern zeigt den wahren Wert
    }

    private void Suggest_Click(object sender, RoutedEventArgs e)
    {
        // Only rows whose item has a tip respond, and they apply the tip's suggested mode.
        if ((sender as FrameworkElement)?.Tag is Row { Item.Tip: { } tip } row)
            ChangeMode(row, tip.Suggested);
    }

    /// <summary>
    /// Errors become toasts instead of being thrown, and RefreshAll then shows whatever mode the
    /// item now reports.
    /// </summary>
    private void ChangeMode(Row row, StartMode mode)
    {
        try
        {
            ServiceManager.SetMode(row.Item, mode);
            MainWindow.ShowToast("{0}: Starttyp jetzt „{1}“.".F(row.DisplayName, mode.ToString().T()), ToastKind.Success);
        }
        catch (Exception ex)
        {
            MainWindow.ShowToast($"{row.DisplayName}: {ex.Message.T()}", ToastKind.Error);
        }
        row.RefreshAll();
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not Row row) return;
        try
        {
            ServiceManager.Restore(row.Item);
            MainWindow.ShowToast("{0}: ursprünglicher Starttyp „{1}“ wiederhergestellt.".F(row.DisplayName, row.Mode.ToString().T()), ToastKind.Success);
        }
        catch (Exception ex)
        {
            MainWindow.ShowToast($"{row.DisplayName}: {ex.Message}", ToastKind.Error);
        }
        row.RefreshAll();
        // A restore can change HasBackup, so the changed tab is filtered again.
        if (TabChanged.IsChecked == true) ApplyFilter();
    }

    private async void StartStop_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: Row row } btn) return;
        // A running service is stopped and a stopped one is started.
        var start = !row.Item.Running;
        // The button stays disabled while the call runs in the background, which blocks repeat
        // clicks.
        btn.IsEnabled = false;
        try
        {
            await Task.Run(() => ServiceManager.StartOrStop(row.Item, start));
            MainWindow.ShowToast((start ? "{0} gestartet." : "{0} gestoppt.").F(row.DisplayName), ToastKind.Success);
        }
        catch (Exception ex)
        {
            // Shows the inner exception's message when there is one, so a wrapping exception still
            // reports the cause.
            MainWindow.ShowToast($"{row.DisplayName}: {(ex.InnerException ?? ex).Message}", ToastKind.Error);
        }
        btn.IsEnabled = true;
        row.RefreshAll();
    }

    public sealed class Row : Observable
    {
        /// <summary>
        /// Built once and shared, so every row's combo box lists the same ModeItem instances.
        /// </summary>
        public static ModeItem[] Modes { get; } = Enum.GetValues<StartMode>().Select(m => new ModeItem(m)).ToArray();

        public Row(ServiceItem s) => Item = s;

        public ServiceItem Item { get; }
        public string Name => Item.Name;
        public string DisplayName => Item.DisplayName;
        public string Description => Item.Description;
        public bool HasTip => Item.Tip is not null;
        public string TipText => Item.Tip is { } t ? "Empfehlung: {0} – {1}".F(t.Suggested.ToString().T(), t.Note.T()) : "";
        public StartMode Mode => Item.Mode;
        /// Starttyp als umschaltbarer Listeneintrag.
        public ModeItem ModeEntry => new(Item.Mode);
        public bool CanChange => Admin.IsElevated;
        /// <summary>
        /// A running service can always be stopped, but a stopped one set to Deaktiviert can't be
        /// started.
        /// </summary>
        public bool CanStartStop => Admin.IsElevated && (Item.Running || Item.Mode != StartMode.Deaktiviert);
        public bool HasBackup => Item.HasBackup;
        /// <summary>
        /// Offers a suggestion only when it differs from the current mode and is not a move from
        /// Deaktiviert to Manuell.
        /// </summary>
        public bool CanSuggest => Admin.IsElevated && Item.Tip is { } t
            && t.Suggested != Item.Mode && (t.Suggested != StartMode.Manuell || Item.Mode != StartMode.Deaktiviert);
        public string SuggestText => Item.Tip is { } t ? "→ " + t.Suggested.ToString().T() : "";
        public string StartStopText => (Item.Running ? "Stoppen" : "Starten").T();
        public string StatusText => (Item.Running ? "Läuft" : "Gestoppt").T();
        /// <summary>
        /// FindResource throws if "Good" or "Faint" is missing from the application resources.
        /// </summary>
        public Brush DotBrush => (Brush)Application.Current.FindResource(Item.Running ? "Good" : "Faint");

        public void RefreshAll() { Raise(string.Empty); }   // leerer Name = alle Eigenschaften
    }
}
