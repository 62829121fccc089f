/*
 * Reads scheduled tasks through the Task Scheduler COM service and switches them on or off. Load
 * connects and walks the folder tree recursively from the root. Each task becomes a TaskItem with
 * its exec commands, trigger labels, author and state, and the list is sorted by name. SetEnabled
 * opens a new connection, finds the task again by its stored path and name, and writes the flag.
 */
using System.Collections;
using System.IO;

namespace PcOptimizer.Services;

/// <summary>Lists Windows scheduled tasks via the Task Scheduler COM API (admin needed to change them).</summary>
public static class ScheduledTasks
{
    const int TaskEnumHidden = 1;

    static dynamic Connect()
    {
        var service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")
                      ?? throw new InvalidOperationException("Aufgabenplanung nicht verfügbar."))!;
        ((dynamic)service).Connect();
        return service;
    }

    /// <summary>All non-Microsoft tasks (the ones that usually matter), sorted by name.</summary>
    public static List<TaskItem> Load()
    {
        var list = new List<TaskItem>();
        dynamic service = Connect();
        Walk(service.GetFolder("\\"), list);
        return list.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    static void Walk(object folder, List<TaskItem> list)
    {
        // Returning here also skips every subfolder, because recursion happens only at the end.
        if (((string)((dynamic)folder).Path).StartsWith("\\Microsoft", StringComparison.OrdinalIgnoreCase)) return; // Windows internals

        foreach (object task in (IEnumerable)((dynamic)folder).GetTasks(TaskEnumHidden))
        {
            // A task that fails to read is logged and skipped, so the rest are still listed.
            try
            {
                dynamic t = task;
                dynamic def = t.Definition;

                var cmds = new List<string>();
                foreach (object action in (IEnumerable)def.Actions)
                {
                    if ((int)((dynamic)action).Type == 0) // exec actions only
                        cmds.Add(((string)((dynamic)action).Path + " " + (string)(((dynamic)action).Arguments ?? "")).Trim());
                }

                var triggers = new List<string>();
                foreach (object trigger in (IEnumerable)def.Triggers)
                    triggers.Add(TriggerName((int)((dynamic)trigger).Type));

                list.Add(new TaskItem
                {
                    Path = (string)t.Path,
                    Name = (string)t.Name,
                    Command = string.Join("; ", cmds),
                    Triggers = string.Join(", ", triggers.Distinct()),
                    Author = (string)(def.RegistrationInfo.Author ?? ""),
                    Enabled = (bool)t.Enabled,
                });
            }
            catch (Exception ex)
            {
                App.Log(ex); 
            }
        }

        foreach (dynamic sub in (IEnumerable)((dynamic)folder).GetFolders(0))
            Walk(sub, list);
    }

    /// <summary>
    /// Unlisted types, such as 5 or 7, fall to the catch-all label.
    /// </summary>
    static string TriggerName(int type) => type switch
    {
        8 => "beim Systemstart",
        9 => "bei Anmeldung",
        2 => "täglich",
        3 => "wöchentlich",
        4 => "monatlich",
        1 => "zu festen Zeiten",
        6 => "im Leerlauf",
        0 => "bei Ereignis",
        _ => "sonstiger Auslöser",
    };

    public static void SetEnabled(TaskItem t, bool enabled)
    {
        dynamic service = Connect();
        // A path like "\\Vendor\\Update" resolves to folder "\\Vendor" and task "Update"; a null
        // or empty directory falls back to the root.
        dynamic task = service.GetFolder(Path.GetDirectoryName(t.Path) is { Length: > 0 } d ? d : "\\")
                             .GetTask(t.Name);
        task.Enabled = enabled;
        // This line runs only if the COM write did not throw, so the item stays in step with the
        // task.
        t.Enabled = enabled;
    }
}
