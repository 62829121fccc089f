using System.IO;
using System.Text.Json;

namespace PcOptimizer.Core;

public sealed class GameProfile
{
    public string Name { get; set; } = "";
    /// <summary>Exe name like "RainbowSix.exe".</summary>
    public string Exe { get; set; } = "";
    /// <summary>Steam App ID — used to show the game cover.</summary>
    public int SteamAppId { get; set; }
    public bool Enabled { get; set; }
    /// <summary>True when the user added the game themselves (not a built-in preset).</summary>
    public bool IsCustom { get; set; }
    /// <summary>Full path to the game's executable.</summary>
    public string? ExePath { get; set; }
    /// <summary>When this game was last launched.</summary>
    public DateTime? LastPlayed { get; set; }
    public bool ChangeVibrance { get; set; } = true;
    public int Vibrance { get; set; } = 70;
    public bool HighPriority { get; set; } = true;
    public bool UltimatePower { get; set; } = true;
    public bool PurgeStandby { get; set; } = true;
    public bool CloseApps { get; set; } = true;
    public bool TimerBoost { get; set; } = true;
}

public sealed class FpsResult
{
    public DateTime Date { get; set; }
    public double Avg { get; set; }
    public double Low1 { get; set; }
    public double Low01 { get; set; }
    public int Frames { get; set; }
    public double Seconds { get; set; }
}

public sealed class AppSettings
{
    private static readonly string FilePath = Path.Combine(BackupStore.Folder, "settings.json");
    /// <summary>
    /// Indented output only makes the file easier to read by hand; Load reads it either way.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>If true, Settings will not overwrite the file this session.</summary>
    public static bool ReadOnly { get; set; }
    public bool RunInBackground { get; set; } = true;
    /// <summary>The desktop slider remembered across restarts (null = never used).</summary>
    public int? DesktopVibrance { get; set; }
    /// <summary>Only clean desktop icons pointing to apps that are gone (never files/games/installers).</summary>
    public bool DesktopCleanBroken { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool TrayHintShown { get; set; }
    public bool WelcomeDone { get; set; }

    /// <summary>Tidies the desktop by itself once a day (off until turned on).</summary>
    public bool DesktopAutoTidy { get; set; }
    /// <summary>When the automatic daily tidy last ran.</summary>
    public DateTime? DesktopLastAutoTidy { get; set; }
    public bool BoostNotifications { get; set; } = true;

    /// <summary>Per-app smart boost toggles.</summary>
    public Dictionary<string, bool> BoostApps { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Include apps installed for all users.</summary>
    public bool DesktopIncludePublic { get; set; } = true;
    /// <summary>Language code.</summary>
    public string? Language { get; set; }

    public List<GameProfile> Profiles { get; set; } = new();
    /// <summary>FPS results saved by the measurer, keyed by exe.</summary>
    public Dictionary<string, List<FpsResult>> FpsResults { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public static readonly (string Name, string Exe, int SteamAppId)[] Presets =
    {
        ("Rainbow Six Siege", "RainbowSix.exe", 359550),
        ("Counter-Strike 2", "cs2.exe", 730),
        ("Roblox", "RobloxPlayerBeta.exe", -1),
        ("Valorant", "VALORANT-Win64-Shipping.exe", -1),
        ("Fortnite", "FortniteClient-Win64-Shipping.exe", -1),
        ("Apex Legends", "r5apex_dx12.exe", 1172470),
        ("Call of Duty", "cod.exe", 1938090),
        ("League of Legends", "League of Legends.exe", -1),
        ("Rocket League", "RocketLeague.exe", 252950),
        ("GTA V", "GTA5.exe", 271590),
        ("Overwatch 2", "Overwatch.exe", 2357570),
        ("Rust", "RustClient.exe", 252490),
    };

    private static AppSettings? _current;
    /// <summary>
    /// Loaded once on first use and shared after that; nothing here locks, so the first access
    /// should come from one thread.
    /// </summary>
    public static AppSettings Current => _current ??= Load();

    private static AppSettings Load()
    {
        AppSettings s;
        try
        {
            // A missing file, unreadable JSON or a literal null all end in default settings, so a
            // corrupt file silently resets everything until the next Save overwrites it.
            s = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch { s = new(); }

        // Refresh the built-in list (adds presets introduced in updates) without touching
        // anything the user customized on an existing profile.
        foreach (var (name, exe, id) in Presets)
        {
            // Presets are matched to existing profiles by exe name, ignoring case, so a renamed
            // preset still finds its profile and is never added twice. A second profile with the
            // same exe is left as it is; only the first match is looked at.
            var existing = s.Profiles.FirstOrDefault(p => p.Exe.Equals(exe, StringComparison.OrdinalIgnoreCase));
            // Only a missing SteamAppId (0, the value a file without that field gets) is filled
            // in; -1 means the preset has no Steam cover and is kept.
            if (existing is null)
                s.Profiles.Add(new GameProfile { Name = name, Exe = exe, SteamAppId = id });
            else if (existing.SteamAppId == 0)
                existing.SteamAppId = id;
        }
        return s;
    }

    public void Save()
    {
        // When ReadOnly is set, every Save call is ignored for the rest of the session, so changes
        // stay in memory only.
        if (ReadOnly) return;
        Directory.CreateDirectory(BackupStore.Folder);
        // Writing the temp file first and then moving it over the real one with overwrite means a
        // failure part-way leaves the old settings.json whole.
        var tmp = FilePath + ".tmp";            // write then swap, so a crash never truncates it
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, FilePath, true);
    }
}
