using System.Collections;

namespace PcOptimizer.Core;

/// <summary>
/// The tray icon and the autostart. Autostart is a Task Scheduler logon task with the highest run
/// level: unlike the Run key it starts Nyra elevated at logon without a UAC prompt.
/// </summary>
public static class Tray
{
    const string TaskName = "Nyra";
    static System.Windows.Forms.NotifyIcon? _icon;

    /// <summary>Created on the UI thread, so the menu and double-click handlers run there too.</summary>
    public static void CreateIcon(Action open, Action updates, Action exit)
    {
        // WinForms items are not reached by the XAML translation hook, so their texts go through T.
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add(Loc.T("Öffnen"), null, (_, _) => open());
        menu.Items.Add(Loc.T("Updates"), null, (_, _) => updates());
        menu.Items.Add(Loc.T("Beenden"), null, (_, _) => exit());
        _icon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
            Text = "Nyra", ContextMenuStrip = menu, Visible = true,
        };
        _icon.DoubleClick += (_, _) => open();
    }

    public static void DisposeIcon()
    {
        if (_icon == null) return;
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
        _icon = null;
    }

    /// <summary>Balloon from the tray icon; nothing without an icon (dev runs, setup).</summary>
    public static void Notify(string title, string text) =>
        _icon?.ShowBalloonTip(5000, Loc.T(title), Loc.T(text), System.Windows.Forms.ToolTipIcon.Info);

    // ---------- autostart task ----------

    static dynamic Connect()
    {
        var service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")
                      ?? throw new InvalidOperationException("Aufgabenplanung nicht verfügbar."))!;
        ((dynamic)service).Connect();
        return service;
    }

    static object? Find(string name)
    {
        try { return Connect().GetFolder("\\").GetTask(name); }
        catch { return null; }                                    // absent (or no scheduler)
    }

    static List<(string Path, string Args)> Execs(object task)
    {
        var list = new List<(string Path, string Args)>();
        foreach (object a in (IEnumerable)((dynamic)task).Definition.Actions)
            if ((int)((dynamic)a).Type == 0)                      // exec actions only
                list.Add(((string)((dynamic)a).Path, (string)(((dynamic)a).Arguments ?? "")));
        return list;
    }

    /// <summary>Creates or replaces a logon task for the current user that runs this exe.</summary>
    static void Register(string name, string args)
    {
        dynamic service = Connect();
        dynamic def = service.NewTask(0);
        def.RegistrationInfo.Description = "Startet Nyra bei der Anmeldung im Infobereich.";
        def.Principal.LogonType = 3;                              // interactive token: runs in the user's session
        def.Principal.RunLevel = 1;                               // highest: elevated without a UAC prompt
        // The defaults (72 h limit, no start on battery) would end or skip a tray program.
        def.Settings.ExecutionTimeLimit = "PT0S";
        def.Settings.DisallowStartIfOnBatteries = false;
        def.Settings.StopIfGoingOnBatteries = false;
        dynamic trigger = def.Triggers.Create(9);                 // at logon
        trigger.UserId = Environment.UserDomainName + "\\" + Environment.UserName;
        dynamic action = def.Actions.Create(0);                   // exec
        action.Path = Environment.ProcessPath;
        action.Arguments = args;
        service.GetFolder("\\").RegisterTaskDefinition(name, def, 6 /*create or update*/, null, null, 3);
    }

    /// <summary>Needs admin rights for the highest run level; throws otherwise.</summary>
    public static void SetAutostart(bool autostart)
    {
        if (autostart) Register(TaskName, "--tray");
        else if (Find(TaskName) != null) Connect().GetFolder("\\").DeleteTask(TaskName, 0);
    }

    public static bool IsAutostart()
    {
        try { return Find(TaskName) is { } t && (bool)((dynamic)t).Enabled; }
        catch { return false; }
    }

    public static string? TaskCommand() =>
        Find(TaskName) is { } t ? string.Join("; ", Execs(t).Select(x => (x.Path + " " + x.Args).Trim())) : null;

    /// <summary>
    /// The task is bound to the exe path: after an update or a reinstall into another folder it is
    /// re-registered once, as long as the user wants autostart or a task exists.
    /// </summary>
    public static void MigrateAutostart()
    {
        try
        {
            var t = Find(TaskName);
            if (!AppSettings.Current.StartWithWindows && t == null) return;
            var path = t == null ? null : Execs(t).FirstOrDefault().Path;
            if (!string.Equals(path, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase)) SetAutostart(true);
        }
        catch (Exception ex) { App.Log(ex); }
    }

    /// <summary>Self-test: a throw-away task, read back and deleted; "runlevel;action path".</summary>
    public static string TestTaskRoundtrip()
    {
        const string name = "Nyra-SelfTest";
        Register(name, "");
        try
        {
            var t = Find(name) ?? throw new InvalidOperationException("Testaufgabe nicht gefunden.");
            int level = (int)((dynamic)t).Definition.Principal.RunLevel;
            return (level == 1 ? "highest" : "limited") + ";" + Execs(t).FirstOrDefault().Path;
        }
        finally { Connect().GetFolder("\\").DeleteTask(name, 0); }
    }
}
