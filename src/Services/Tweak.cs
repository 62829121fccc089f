using System;
using System.Linq;

namespace PcOptimizer.Services;

/// <summary>One optimization. Registry-backed tweaks declare their values (the tweak is
/// active when all of them match); others supply custom apply/revert/isActive callbacks.</summary>
public sealed class Tweak
{
    public required string Id { get; init; }
    public required string Category { get; init; }    // grouping, e.g. "CPU"
    public required string Title { get; init; }
    public required string Description { get; init; }
    public string? Warning { get; init; }
    public bool NeedsAdmin { get; init; }
    public bool NeedsReboot { get; init; }

    /// <summary>Optional live readout for the info panel.</summary>
    public Func<string>? Info { get; init; }

    /// <summary>
    /// Defaults to empty so IsAvailable and CanRevert need no null check. With no values and no
    /// CustomIsActive, IsActive is true, because All over an empty array is true.
    /// </summary>
    public RegValue[] Values { get; init; } = Array.Empty<RegValue>();

    /// <summary>Optional custom state probe and actions for tweaks whose state is not
    /// described by registry values alone.</summary>
    public Func<bool>? CustomIsActive { get; init; }
    /// <summary>
    /// Setting this alone makes the tweak available even when Values is empty.
    /// </summary>
    public Action? CustomApply { get; init; }
    public Action? CustomRevert { get; init; }
    /// <summary>
    /// When set, its result replaces the backup lookup entirely. Likewise, CustomIsActive replaces
    /// the registry match even when Values is non-empty.
    /// </summary>
    public Func<bool>? CustomCanRevert { get; init; }

    /// <summary>Runs after an apply/revert, for tweaks that patch runtime state
    /// alongside their registry values.</summary>
    public Action? AfterChange { get; init; }

    /// <summary>True when the tweak has a custom apply action or at least one managed value.</summary>
    public bool IsAvailable => CustomApply != null || Values.Length > 0;

    /// <summary>True when every managed value is currently at the tweaked state.</summary>
    public bool IsActive =>
        CustomIsActive?.Invoke() ?? Values.All(TweakService.Matches);

    /// <summary>True when Revert has something to restore: the CustomCanRevert probe if
    /// given, otherwise whether any managed value has a backup entry.</summary>
    public bool CanRevert =>
        CustomCanRevert?.Invoke() ??
        Values.Any(v => PcOptimizer.Core.BackupStore.Current.Registry
            .ContainsKey(PcOptimizer.Core.BackupStore.RegKey(v.Hive, v.Path, v.Name)));
}
