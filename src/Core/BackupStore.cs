/*
 * Keeps the original state of changed settings in a JSON file under local app data, so a later
 * reset can restore it even after a restart or an updated executable. The data is loaded lazily
 * into one shared in-memory object and written back whole on every change. RememberRegistry
 * records a value once, before it is first changed; RestoreRegistry writes it back and then drops
 * the record. A corrupt file is copied aside as ".bad", and work starts again from empty data.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace PcOptimizer.Core;

/// <summary>
/// Zentrale, dauerhafte Ablage aller Original-Werte vor den Änderungen durch Nyra.
/// Wichtig: Die Werte dürfen einen Neustart und eine Aktualisierung der Nyra-EXE überleben,
/// damit "Zurücksetzen" auch danach noch sauber arbeitet.
/// </summary>
internal static class BackupStore
{
    /// <summary>
    /// Static initializers run in textual order, so Folder must stay above FilePath, which is built
    /// from it.
    /// </summary>
    public static string Folder { get; } = InitFolder();
    private static readonly string FilePath = Path.Combine(Folder, "backup.json");
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static readonly object SaveLock = new();
    /// <summary>
    /// In-memory copy shared by every caller; it stays null until Current is first read.
    /// </summary>
    private static Data? _data;

    /// <summary>Nyra verwendet %LocalAppData%\Nyra; alte Installationen (PcOptimizer) werden einmalig übernommen.</summary>
    private static string InitFolder()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dest = Path.Combine(local, "Nyra");
        var legacy = Path.Combine(local, "PcOptimizer");
        // The migration runs only while the new folder does not exist yet, so once it has been
        // created the legacy folder is never copied again; copy errors are swallowed and whatever
        // was copied stays.
        if (!Directory.Exists(dest) && Directory.Exists(legacy))
        {
            try
            {
                Directory.CreateDirectory(dest);
                foreach (var f in Directory.EnumerateFiles(legacy, "*", SearchOption.AllDirectories))
                {
                    var target = Path.Combine(dest, Path.GetRelativePath(legacy, f));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(f, target);
                }
            }
            catch { }
        }
        return dest;
    }

    public sealed class RegEntry
    {
        public bool Existed { get; set; }
        public string? Kind { get; set; } // RegistryValueKind
        /// <summary>
        /// Binary values are kept as Base64 and multi-strings joined with NUL characters;
        /// everything else is stored as invariant-culture text, so a DWORD above 2147483647 comes
        /// back from the registry as a negative int and is stored as e.g. "-1".
        /// </summary>
        public string? Value { get; set; } // Werte als lesbare Zeichenkette (Base64 für Binärdaten)
    }

    public sealed class Data
    {
        public string? PowerPlan { get; set; }
        public Dictionary<string, RegEntry> Registry { get; set; } = new();
        public Dictionary<string, string> Services { get; set; } = new();
        public Dictionary<string, string> Extra { get; set; } = new();
    }

    /// <summary>
    /// The first read loads the file; every later read returns the same object, so changes made
    /// through Current are what Save writes.
    /// </summary>
    public static Data Current => _data ??= Load();

    private static Data Load()
    {
        try
        {
            // A missing file, or JSON that deserializes to null, gives empty data instead of an
            // error.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)) ?? new Data();
        }
        catch
        {
            // Beschädigte Datei nicht einfach löschen, sondern für die Nachverfolgung sichern.
            try { File.Copy(FilePath, FilePath + ".bad", true); } catch { }
        }
        return new Data();
    }

    public static void Save()
    {
        lock (SaveLock)
        {
            Directory.CreateDirectory(Folder);
            var tmp = FilePath + ".tmp";
            // Writing to a temporary file and then moving it over the real one means an
            // interrupted write leaves the previous backup intact.
            File.WriteAllText(tmp, JsonSerializer.Serialize(Current, Json));
            File.Move(tmp, FilePath, true);
        }
    }

    /// <summary>
    /// Builds the dictionary key, e.g. LocalMachine, "SOFTWARE\X", "Y" gives
    /// "LocalMachine\SOFTWARE\X|Y".
    /// </summary>
    public static string RegKey(RegistryHive hive, string path, string name) => $"{hive}\\{path}|{name}";

    /// <summary>Original eines Registry-Wertes merken (nur beim ersten Mal, danach unverändert lassen).</summary>
    public static void RememberRegistry(RegistryHive hive, string path, string name)
    {
        var key = RegKey(hive, path, name);
        // Only the first call records a value, so a value Nyra has already changed never
        // overwrites the real original.
        if (Current.Registry.ContainsKey(key)) return;
        using var k = Reg.Open(hive, path, false);
        RegEntry e = new();
        var v = k?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // A missing key or missing value leaves Existed false, which later makes RestoreRegistry
        // delete the value instead of writing one.
        if (v != null)
        {
            e.Existed = true;
            var kind = k!.GetValueKind(name);
            e.Kind = kind.ToString();
            e.Value = kind switch
            {
                RegistryValueKind.Binary => Convert.ToBase64String((byte[])v),
                RegistryValueKind.MultiString => string.Join("\0", (string[])v),
                _ => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture),
            };
        }
        Current.Registry[key] = e;
        Save();
    }

    /// <summary>Original wiederherstellen. Liefert false, wenn nichts gesichert war.</summary>
    public static bool RestoreRegistry(RegistryHive hive, string path, string name)
    {
        var key = RegKey(hive, path, name);
        if (!Current.Registry.TryGetValue(key, out var e)) return false;
        // The value did not exist before, so it is removed; a key that no longer exists is skipped
        // because Open returns null.
        if (!e.Existed)
        {
            using (var k = Reg.Open(hive, path, true)) k?.DeleteValue(name, false);
        }
        else
        {
            var kind = Enum.Parse<RegistryValueKind>(e.Kind!);
            // Reverses the stored text format, e.g. DWord "-1" becomes "4294967295" via
            // ToUnsigned, is parsed as uint and cast unchecked back to the int -1.
            object value = kind switch
            {
                RegistryValueKind.DWord => unchecked((int)uint.Parse(ToUnsigned(e.Value!, 32))),
                RegistryValueKind.QWord => unchecked((long)ulong.Parse(ToUnsigned(e.Value!, 64))),
                RegistryValueKind.Binary => Convert.FromBase64String(e.Value!),
                RegistryValueKind.MultiString => e.Value!.Split('\0'),
                _ => e.Value!,
            };
            using var k = Reg.Create(hive, path);
            k.SetValue(name, value, kind);
        }
        // Dropping the record after restoring lets a later RememberRegistry capture the current
        // value afresh.
        Current.Registry.Remove(key);
        Save();
        return true;
    }

    /// <summary>Negative Dezimalwerte müssen für DWORD/QWORD erst in die
    /// Zweierkomplement-Darstellung zurück, sonst schlägt das Parsen als vorzeichenlose Zahl fehl.</summary>
    private static string ToUnsigned(string s, int bits)
    {
        // Example: "-1" with 32 bits is parsed as int -1 and reinterpreted as uint 4294967295;
        // non-negative text passes through unchanged.
        if (!s.StartsWith('-')) return s;
        return bits == 32 ? unchecked((uint)int.Parse(s)).ToString() : unchecked((ulong)long.Parse(s)).ToString();
    }
}
