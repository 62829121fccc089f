/*
 * Holds one scheduled task's path, name, enabled flag and descriptive text fields; only Enabled
 * can change after construction.
 */
namespace PcOptimizer.Services;

/// <summary>Eine geplante Aufgabe (Task Scheduler).</summary>
public sealed class TaskItem
{
    public required string Path { get; init; }
    public required string Name { get; init; }
    public bool Enabled { get; set; }
    public string Author { get; init; } = "";
    public string Command { get; init; } = "";
    public string Triggers { get; init; } = "";
}
