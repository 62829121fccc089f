using PcOptimizer.Core;

namespace PcOptimizer.Services;

/// <summary>Starttyp eines Dienstes. Die Namen werden (übersetzt) angezeigt; verzögerter Autostart zählt als Automatisch.</summary>
public enum StartMode { Automatisch, Manuell, Deaktiviert }

/// <summary>Empfehlung aus der eingebauten Tabelle; Note ist deutscher Quelltext.</summary>
public sealed record ServiceTip(StartMode Suggested, string Note);

public sealed class ServiceItem
{
    /// <summary>Schlüsselname des Dienstes (z. B. "DiagTrack").</summary>
    public required string Name { get; init; }
    public string DisplayName { get; init; } = "";
    public string Description { get; init; } = "";
    public ServiceTip? Tip { get; init; }
    public bool Running { get; set; }
    public StartMode Mode { get; set; }
    /// <summary>True while the original start type is kept in the backup, i.e. Nyra changed it.</summary>
    public bool HasBackup => BackupStore.Current.Services.ContainsKey(Name);
}
