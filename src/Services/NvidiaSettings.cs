/*
 * Reads and writes four fixed driver settings in the NVIDIA base profile. It resolves nvapi64.dll
 * functions through nvapi_QueryInterface and calls them as Cdecl delegates. Every read or write
 * opens its own driver session through WithBaseProfile, which creates and loads the session,
 * fetches the base profile, runs the action, optionally saves, and destroys the session once it
 * exists. Settings travel in a zeroed unmanaged buffer laid out as the driver's setting struct,
 * with the version word written first. Apply records the prior value in BackupStore under the
 * setting's key; Revert restores or deletes it from that entry and then drops the entry.
 */
using System.Runtime.InteropServices;
using PcOptimizer.Core;

namespace PcOptimizer.Services;

/// <summary>nvapi64.dll – spricht direkt mit dem NVIDIA-Treiber (dieselbe Schnittstelle wie das
/// Control Panel). Nur auf NVIDIA-Grafikkarten vorhanden.</summary>
public static class NvidiaSettings
{
    /// <summary>
    /// Key names the BackupStore entry that holds the prior value, Id is the driver setting ID
    /// passed to the nvapi calls, and Value is the DWORD that Apply writes and IsActive compares
    /// against.
    /// </summary>
    public sealed record Setting(string Key, uint Id, uint Value, string Title, string Description);

    public static bool IsSupported => Vibrance.IsNvidia;

    // ----- Einstellungen im Basisprofil ---------------------------------------------------
    public static readonly Setting PowerMax = new("nvpower",
        274197361, 1,                       // 1 = maximale Leistung
        "Energieverwaltung: Maximale Leistung bevorzugen",
        "Die Grafikkarte taktet im Spiel nicht mehr herunter – gleichmäßigere Frametimes, etwas mehr Stromverbrauch.");
    public static readonly Setting LowLatency = new("nvlatency",
        8102046, 1,
        "Modus für niedrige Latenz",
        "Die CPU bereitet höchstens 1 Bild im Voraus vor → spürbar weniger Input-Lag (wie „Ein“ im Control-Panel).");
    public static readonly Setting ShaderCache = new("nvshadercache",
        11306135, 0xFFFFFFFF,
        "Shader-Cache: unbegrenzt",
        "Kompilierte Shader werden nicht mehr gelöscht, wenn der Cache voll ist → weniger Ruckler "
        + "beim Laden neuer Gebiete und nach Spiel-Updates. Belegt dafür etwas mehr Platz auf C:.");
    public static readonly Setting TextureFast = new("nvtexture",
        13510289, 20,
        "Texturfilterung: Hohe Leistung",
        "Ein paar Prozent mehr FPS, vor allem auf schwächeren Karten. Texturen in der Ferne werden "
        + "minimal unschärfer – für Shooter meist egal.");

    /// <summary>
    /// Collects the four settings above in declaration order.
    /// </summary>
    public static readonly Setting[] All = [PowerMax, LowLatency, ShaderCache, TextureFast];

    // ----- nvapi über Funktions-IDs ---------------------------------------------------------
    private static T Fn<T>(uint id) where T : Delegate
    {
        // The pointer is looked up again on every call and never cached, so each WithBaseProfile
        // run queries its five session functions anew.
        nint p = QueryInterface(id);
        // A zero pointer means the driver exposes no function for that ID; it surfaces as an
        // exception instead of a call through a null pointer.
        if (p == 0) throw new InvalidOperationException("NVIDIA-Treiber unterstützt die Funktion nicht.");
        return Marshal.GetDelegateForFunctionPointer<T>(p);
    }

    [DllImport("nvapi64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvapi_QueryInterface")]
    private static extern nint QueryInterface(uint id);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CreateSessionFn(out nint session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SessionFn(nint session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int BaseProfileFn(nint session, out nint profile);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetSettingFn(nint session, nint profile, uint id, nint setting);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SetSettingFn(nint session, nint profile, nint setting);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int DeleteSettingFn(nint session, nint profile, uint id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NameFromIdFn(uint id, nint name);

    // NVDRS_SETTING: u32 version @0, id @4100, type @4104, current @8220
    private const int SettingSize = 12320;
    /// <summary>
    /// Combines the struct size with version 1 in the upper 16 bits, 12320 | 65536 = 77856, and is
    /// written into the first four bytes of every setting buffer, so it must follow SettingSize.
    /// </summary>
    private const uint SettingVersion = SettingSize | (1 << 16);
    private const int OffId = 4100, OffType = 4104, OffCurrent = 8220;
    /// <summary>
    /// Returned when the base profile holds no value for the ID; Get maps it to null and Delete
    /// treats it as success.
    /// </summary>
    private const int NVAPI_SETTING_NOT_FOUND = -160;

    /// <summary>Führt eine Aktion in einer Treiber-Sitzung auf dem Basisprofil aus.</summary>
    private static T WithBaseProfile<T>(Func<nint, nint, T> action, bool save = false)
    {
        if (!IsSupported) throw new InvalidOperationException("Keine NVIDIA-Grafikkarte gefunden.");
        // All five functions are resolved before a session exists, so a missing function fails
        // without leaving a session open.
        var create = Fn<CreateSessionFn>(0x0694D52E);      // DRS_CreateSession
        var load = Fn<SessionFn>(0x375DBD6B);              // DRS_LoadSettings
        var saveSettings = Fn<SessionFn>(0xFCBC7E14);      // DRS_SaveSettings
        var destroy = Fn<SessionFn>(0xDAD9CFF8);           // DRS_DestroySession
        var getBaseProfile = Fn<BaseProfileFn>(0xDA8466A0); // DRS_GetBaseProfile

        // Created outside the try: if creation fails, Check throws and there is no session to
        // destroy.
        Check(create(out nint s), "Sitzung");
        try
        {
            Check(load(s), "Laden");
            Check(getBaseProfile(s, out nint profile), "Basisprofil");
            T result = action(s, profile);
            // Saving runs only after the action returned without throwing, so a failed read or
            // write skips the save.
            if (save) Check(saveSettings(s), "Speichern");
            return result;
        }
        finally { destroy(s); }
    }

    private static void Check(int status, string step)
    {
        // Any nonzero status becomes an exception naming the step, which aborts the surrounding
        // session work.
        if (status != 0) throw new InvalidOperationException($"NVIDIA-Treiber: {step} fehlgeschlagen (Status {status}).");
    }

    /// <summary>Aktueller Wert der Einstellung (null = im Profil nicht gesetzt → Standardwert).</summary>
    public static uint? Get(Setting s) => WithBaseProfile<uint?>((session, profile) =>
    {
        var getSetting = Fn<GetSettingFn>(0x73BF8338);
        nint buf = Marshal.AllocHGlobal(SettingSize);
        try
        {
            // Clearing all 12320 bytes keeps every field the code does not set at zero before the
            // driver fills the struct.
            Zero(buf);
            Marshal.WriteInt32(buf, 0, (int)SettingVersion);
            int status = getSetting(session, profile, s.Id, buf);
            // Not found means the profile uses the driver default, reported as null rather than as
            // an error.
            if (status == NVAPI_SETTING_NOT_FOUND) return null;
            Check(status, "Lesen");
            // The signed int is reinterpreted as uint, so a stored 0xFFFFFFFF comes back as
            // 4294967295, not -1.
            return (uint)Marshal.ReadInt32(buf, OffCurrent);
        }
        finally { Marshal.FreeHGlobal(buf); }
    });

    public static bool IsActive(Setting s)
    {
        // Any failure, such as no NVIDIA card or a missing driver function, counts as inactive; an
        // unset value (null) never equals the target either.
        try { return Get(s) == s.Value; } catch { return false; }
    }

    /// <summary>Setzt die Einstellung ins Basisprofil.
    /// Der bisherige Wert (oder „nicht gesetzt") wird vorher gesichert.</summary>
    public static void Apply(Setting s)
    {
        // Reads before writing so the backup holds the value present before the first Apply.
        uint? current = Get(s);
        // Only the first Apply records a backup; later calls keep the original prior value instead
        // of overwriting it with the optimized one.
        if (!BackupStore.Current.Extra.ContainsKey(s.Key))
        {
            // An unset value is stored as the marker "default", which Revert turns into a delete
            // instead of a write.
            BackupStore.Current.Extra[s.Key] = current?.ToString() ?? "default";
            BackupStore.Save();
        }
        Write(s.Id, s.Value);
    }

    public static void Revert(Setting s)
    {
        // Without a stored entry there is no known prior value, so Revert does nothing.
        if (!BackupStore.Current.Extra.TryGetValue(s.Key, out string? prev)) return;
        if (prev == "default") Delete(s.Id);
        else Write(s.Id, uint.Parse(prev));
        // The entry is removed only after the driver call succeeded; if Write or Delete throws,
        // the backup stays for another attempt.
        BackupStore.Current.Extra.Remove(s.Key);
        BackupStore.Save();
    }

    private static void Write(uint id, uint value) => WithBaseProfile((session, profile) =>
    {
        var setSetting = Fn<SetSettingFn>(0x577DD202);
        nint buf = Marshal.AllocHGlobal(SettingSize);
        try
        {
            Zero(buf);
            Marshal.WriteInt32(buf, 0, (int)SettingVersion);
            // The value is cast to int so numbers above int.MaxValue keep their bit pattern in the
            // DWORD field.
            Marshal.WriteInt32(buf, OffId, (int)id);
            Marshal.WriteInt32(buf, OffType, 0);            // DWORD
            Marshal.WriteInt32(buf, OffCurrent, (int)value);
            Check(setSetting(session, profile, buf), "Schreiben");
            // The true result only satisfies the generic return of WithBaseProfile; save: true
            // commits the session after the set succeeds.
            return true;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }, save: true);

    private static void Delete(uint id) => WithBaseProfile((session, profile) =>
    {
        var deleteSetting = Fn<DeleteSettingFn>(0xE4A26362);
        int status = deleteSetting(session, profile, id);
        // Deleting a value that is already unset is not treated as an error.
        if (status != 0 && status != NVAPI_SETTING_NOT_FOUND) Check(status, "Zurücksetzen");
        return true;
    }, save: true);

    /// <summary>Name einer Setting-ID aus der DRS-Datenbank (Diagnose).</summary>
    public static string? NameOf(uint id)
    {
        // Returns null without touching nvapi when no NVIDIA card is present; the zeroed 4096-byte
        // buffer is read back as a UTF-16 string only when the call returns 0.
        if (!IsSupported) return null;
        nint buf = Marshal.AllocHGlobal(4096);
        try
        {
            Marshal.Copy(new byte[4096], 0, buf, 4096);
            return Fn<NameFromIdFn>(0xD61CBE6E)(id, buf) == 0 ? Marshal.PtrToStringUni(buf) : null;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    /// <summary>
    /// Overwrites the whole setting buffer with zeros from a fresh managed array.
    /// </summary>
    private static void Zero(nint buf) => Marshal.Copy(new byte[SettingSize], 0, buf, SettingSize);
}
