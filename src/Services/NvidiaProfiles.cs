/*
 * Reads and changes NVIDIA driver settings for single executables and for the global base profile,
 * using driver functions looked up by numeric ID and fixed-size native structures filled by byte
 * offset. Every public read or write goes through Session, which takes a lock, creates and loads a
 * driver session, runs the action, saves it when asked, and always destroys it. Before the first
 * change to a setting, the value that was in effect is recorded in BackupStore.Current.Extra under
 * a key that encodes the exe or "global" and the setting ID. The reset methods and RevertAll use
 * those keys to write back the recorded value or to delete the override.
 */
using System.Runtime.InteropServices;
using PcOptimizer.Core;

namespace PcOptimizer.Services;

/// <summary>
/// Eigene Anwendungsprofile pro .exe über den NVIDIA-Treiber (nvapi64.dll).
///
/// Für ein Spiel wird ein eigenes Profil angelegt; der vorher geltende Wert wird gesichert
/// und beim Zurücksetzen („Alles zurücksetzen“) wiederhergestellt. Globale Einstellungen
/// werden im Basisprofil gesetzt und ebenso gesichert.
/// </summary>
#pragma warning disable SYSLIB1054 // dynamische nvapi_QueryInterface-Pfade bleiben runtime-basiert
public static class NvidiaProfiles
{
    // NVDRS_SETTING_v1: Felder hintereinander, Strings als UTF-16 mit fester Länge.
    const int SettingSize = 12320;
    /// <summary>
    /// The version word keeps the structure size in the low 16 bits and the structure version above
    /// them: 12320 | 65536 = 77856.
    /// </summary>
    const uint SettingVersion = SettingSize | (1 << 16);
    /// <summary>
    /// The structure starts with a 4-byte version word and then a 4096-byte name field, so the ID
    /// sits at 4100, the type at 4104, the location at 4108 and the predefined flag at 4112.
    /// </summary>
    const int OffId = 4096 + 4;      // settingId
    const int OffType = 4096 + 8;
    const int OffLocation = 4096 + 12;
    const int OffIsCurPredef = 4096 + 16;
    const int OffCurrent = 8192 + 28;

    // NVDRS_APPLICATION_v3
    const int AppSize = 16396;
    /// <summary>
    /// 16396 | (3 &lt;&lt; 16) = 16396 + 196608 = 213004.
    /// </summary>
    const uint AppVersion = AppSize | (3 << 16);
    /// <summary>
    /// The executable name starts at 8 and the friendly name at 4104, and each field is 4096 bytes
    /// wide.
    /// </summary>
    const int OffAppName = 8;
    const int OffFriendly = 4096 + 8;

    // NVDRS_PROFILE_v1
    const int ProfileSize = 4116;
    /// <summary>
    /// 4116 | 65536 = 69652; the profile name starts directly after the version word, at offset 4.
    /// </summary>
    const uint ProfileVersion = ProfileSize | (1 << 16);

    // NVDRS_SETTING_VALUES_v1 (von EnumSettingValues gefüllt)
    const int ValuesSize = 414112;
    const uint ValuesVersion = ValuesSize | (1 << 16);
    /// <summary>
    /// Each entry of the value list is ValueStride bytes apart, so entry 2 is read at 4112 + 2 *
    /// 4100 = 12312.
    /// </summary>
    const int OffValuesCount = 4;
    const int OffValuesDefault = 12;
    const int OffValuesList = 4096 + 16;
    const int ValueStride = 4096 + 4;

    /// <summary>
    /// The code below turns these statuses into "absent" results instead of exceptions.
    /// </summary>
    const int NVAPI_SETTING_NOT_FOUND = -160;
    const int NVAPI_EXECUTABLE_NOT_FOUND = -166;
    const int NVAPI_PROFILE_NOT_FOUND = -163;

    // ---------------------------------------------------------- Funktionszeiger

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int CreateSessionFn(out nint session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int SessionFn(nint session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int BaseProfileFn(nint session, out nint profile);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int FindProfileFn(nint session, nint name, out nint profile);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int FindAppFn(nint session, nint appName, out nint profile, nint app);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int GetSettingFn(nint session, nint profile, uint id, nint setting);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int SetSettingFn(nint session, nint profile, nint setting);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int DeleteSettingFn(nint session, nint profile, uint id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int CreateProfileFn(nint session, nint info, out nint profile);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int CreateAppFn(nint session, nint profile, nint app);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int DeleteProfileFn(nint session, nint profile);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int EnumValuesFn(uint id, ref uint max, nint values);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int ProfileInfoFn(nint session, nint profile, nint info);

    [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
    static extern nint QueryInterface(uint id);

    /// <summary>
    /// Resolves the driver export again on every call; a zero pointer means the installed driver
    /// does not offer that function, and this becomes an exception.
    /// </summary>
    static T Fn<T>(uint id) where T : Delegate
    {
        var p = QueryInterface(id);
        if (p == nint.Zero)
            throw new InvalidOperationException("NVIDIA-Treiber unterstützt die Funktion nicht.");
        return Marshal.GetDelegateForFunctionPointer<T>(p);
    }

    /// <summary>
    /// Any nonzero status is an error here; callers that expect a "not found" status test for it
    /// before they call Check.
    /// </summary>
    static void Check(int status, string step)
    {
        if (status != 0)
            throw new InvalidOperationException($"NVIDIA-Treiber: {step} fehlgeschlagen (Status {status}).");
    }

    /// <summary>
    /// Makes driver sessions from different threads run one after another; AvailableValues does not
    /// open a session and does not take this lock.
    /// </summary>
    static readonly object Gate = new();

    /// <summary>Öffnet eine Profilsitzung, führt die Aktion aus und schließt die Sitzung wieder.</summary>
    static T Session<T>(Func<nint, T> action, bool save = false)
    {
        // Throws before any driver call when no supported card is present, so callers never load
        // nvapi64.dll on such machines.
        if (!NvidiaSettings.IsSupported)
            throw new InvalidOperationException("Keine NVIDIA-Grafikkarte gefunden.");

        lock (Gate)
        {
            // If creating the session fails, the exception is thrown before the try block, so
            // there is no session to destroy.
            Check(Fn<CreateSessionFn>(0x0694D52E)(out var session), "Sitzung");
            try
            {
                // The action sees the stored settings only after this load; without it, reads
                // could come back empty.
                Check(Fn<SessionFn>(0x375DBD6B)(session), "Laden");
                var result = action(session);
                // Changes are written back only when save is true and the action returned; an
                // exception from the action skips this save and goes straight to destroy.
                if (save)
                    Check(Fn<SessionFn>(0xFCBC7E14)(session), "Speichern");
                return result;
            }
            finally
            {
                // The destroy call's status is ignored, so an error from an earlier step is not
                // hidden by an error from cleanup.
                Fn<SessionFn>(0xDAD9CFF8)(session);
            }
        }
    }

    /// <summary>
    /// The buffer is zeroed so that every structure field the code does not set, including string
    /// terminators, is zero.
    /// </summary>
    static nint Alloc(int size)
    {
        var p = Marshal.AllocHGlobal(size);
        Zero(p, size);
        return p;
    }

    static void Zero(nint p, int size)
    {
        // Clears in chunks of at most 64 KiB: for the 414112-byte value buffer that is six full
        // chunks of 65536 bytes and a last chunk of 20896 bytes.
        var buf = new byte[Math.Min(size, 65536)];
        for (int i = 0; i < size; i += buf.Length)
            Marshal.Copy(buf, 0, p + i, Math.Min(buf.Length, size - i));
    }

    /// <summary>
    /// Fills a fixed 4096-byte UTF-16 field; at most 2047 characters are copied, so a
    /// 3000-character string keeps its first 2047 and the last two bytes stay zero as the
    /// terminator.
    /// </summary>
    static nint UnicodeString(string s)
    {
        var p = Alloc(4 * 1024);
        var trimmed = s.Length > 2047 ? s[..2047] : s;
        Marshal.Copy(trimmed.ToCharArray(), 0, p, trimmed.Length);
        return p;
    }

    /// <summary>Sucht das Profil, das die angegebene .exe enthält.</summary>
    static nint FindProfileForExe(nint s, string exe)
    {
        // The name is lowercased first, and EnsureProfile registers executables in lowercase in
        // the same way.
        var name = UnicodeString(exe.ToLowerInvariant());
        var app = Alloc(AppSize);
        try
        {
            Marshal.WriteInt32(app, 0, (int)AppVersion);
            var status = Fn<FindAppFn>(0xEEE566B2)(s, name, out var profile, app);
            // Returns zero when no profile holds the executable; any other failure throws.
            if (status == NVAPI_EXECUTABLE_NOT_FOUND) return nint.Zero;
            Check(status, "Programm suchen");
            return profile;
        }
        finally
        {
            Marshal.FreeHGlobal(name);
            Marshal.FreeHGlobal(app);
        }
    }

    static string ProfileName(nint s, nint profile)
    {
        var info = Alloc(ProfileSize);
        try
        {
            Marshal.WriteInt32(info, 0, (int)ProfileVersion);
            Check(Fn<ProfileInfoFn>(0x61CD6FD6)(s, profile, info), "Profil lesen");
            // The name is read from offset 4 up to the first null character; the buffer is zeroed,
            // so the read stops inside the field.
            return Marshal.PtrToStringUni(info + 4) ?? "";
        }
        finally { Marshal.FreeHGlobal(info); }
    }

    public static string? ProfileNameFor(string exe) =>
        Session(s =>
        {
            var p = FindProfileForExe(s, exe);
            // Returns null when no profile contains the executable.
            return p == nint.Zero ? null : ProfileName(s, p);
        });

    // ------------------------------------------------------------------ Lesen

    static NvValue Read(nint s, nint profile, uint id)
    {
        var setting = Alloc(SettingSize);
        try
        {
            Marshal.WriteInt32(setting, 0, (int)SettingVersion);
            var status = Fn<GetSettingFn>(0x73BF8338)(s, profile, id, setting);
            // A setting that the profile does not hold comes back as a value-less NvValue with
            // location NotSet, not as an error.
            if (status == NVAPI_SETTING_NOT_FOUND)
                return new NvValue(null, NvLocation.NotSet, false);
            Check(status, "Lesen");
            return new NvValue(
                (uint)Marshal.ReadInt32(setting, OffCurrent),
                (NvLocation)Marshal.ReadInt32(setting, OffLocation),
                Marshal.ReadInt32(setting, OffIsCurPredef) != 0);
        }
        finally { Marshal.FreeHGlobal(setting); }
    }

    /// <summary>Liest eine Einstellung aus dem globalen Profil.</summary>
    public static NvValue GetGlobal(uint id) =>
        Session(s =>
        {
            Check(Fn<BaseProfileFn>(0xDA8466A0)(s, out var profile), "Basisprofil");
            return Read(s, profile, id);
        });

    /// <summary>
    /// Liest Einstellungen aus dem Profil einer Datei; fehlt dieses, kommt der globale Wert
    /// mit Location=Global zurück.
    /// </summary>
    public static NvValue GetForExe(string exe, uint id) =>
        Session(s =>
        {
            var p = FindProfileForExe(s, exe);
            if (p == nint.Zero)
            {
                Check(Fn<BaseProfileFn>(0xDA8466A0)(s, out var baseProfile), "Basisprofil");
                // The location is forced to Global even when the base profile does not hold the
                // setting, so callers can tell that no own profile exists.
                return Read(s, baseProfile, id) with { Location = NvLocation.Global };
            }
            return Read(s, p, id);
        });

    /// <summary>Liest mehrere Einstellungen für eine Datei in einer Sitzung.</summary>
    public static (string? Name, Dictionary<uint, NvValue> Values) GetMany(string? exe, IEnumerable<uint> ids) =>
        Session(s =>
        {
            Check(Fn<BaseProfileFn>(0xDA8466A0)(s, out var baseProfile), "Basisprofil");
            var profile = baseProfile;
            string? name = null;
            // When exe is null, the base profile is read with the locations the driver reports and
            // Name stays null; when the exe has no profile, the base values are returned marked
            // Global and Name is also null.
            bool global = false;
            if (exe is not null)
            {
                var p = FindProfileForExe(s, exe);
                if (p == nint.Zero) global = true;
                else { profile = p; name = ProfileName(s, p); }
            }
            var values = new Dictionary<uint, NvValue>();
            // All IDs are read in the same session; a duplicate ID overwrites its own entry.
            foreach (var id in ids)
            {
                var v = Read(s, profile, id);
                values[id] = global ? v with { Location = NvLocation.Global } : v;
            }
            return (name, values);
        });

    /// <summary>
    /// Erlaubte Werte einer Einstellung und ihr Standardwert.
    /// </summary>
    public static uint[] AvailableValues(uint id, out uint defaultValue)
    {
        defaultValue = 0;
        if (!NvidiaSettings.IsSupported) return [];
        var buf = Alloc(ValuesSize);
        try
        {
            Marshal.WriteInt32(buf, 0, (int)ValuesVersion);
            // max enters as the capacity of 100 entries and is updated by the driver; the count
            // used is the smaller of max and the count field.
            uint max = 100;
            // On any failure the result is an empty array and the default value stays 0.
            if (Fn<EnumValuesFn>(0x2EC39F90)(id, ref max, buf) != 0) return [];
            var count = Math.Min((int)max, Marshal.ReadInt32(buf, OffValuesCount));
            defaultValue = (uint)Marshal.ReadInt32(buf, OffValuesDefault);
            var result = new uint[Math.Max(0, count)];
            for (int i = 0; i < result.Length; i++)
                result[i] = (uint)Marshal.ReadInt32(buf, OffValuesList + i * ValueStride);
            return result;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    // ------------------------------------------------------------- Schreiben

    static void WriteValue(nint s, nint profile, uint id, uint value)
    {
        // Only the version, ID, type and value are set; all other fields stay zero from Alloc.
        var setting = Alloc(SettingSize);
        try
        {
            Marshal.WriteInt32(setting, 0, (int)SettingVersion);
            Marshal.WriteInt32(setting, OffId, (int)id);
            Marshal.WriteInt32(setting, OffType, 0); // NVDRS_DWORD_TYPE
            Marshal.WriteInt32(setting, OffCurrent, (int)value);
            Check(Fn<SetSettingFn>(0x577DD202)(s, profile, setting), "Schreiben");
        }
        finally { Marshal.FreeHGlobal(setting); }
    }

    static void DeleteValue(nint s, nint profile, uint id)
    {
        var status = Fn<DeleteSettingFn>(0xE4A26362)(s, profile, id);
        // A setting that is already absent counts as success, so resetting something that was
        // never set does not throw.
        if (status != 0 && status != NVAPI_SETTING_NOT_FOUND)
            Check(status, "Zurücksetzen");
    }

    /// <summary>
    /// Returns any profile that already holds the executable, whatever its name; only when none
    /// exists is a profile with the fixed prefix created and the lowercase exe added to it.
    /// </summary>
    static nint EnsureProfile(nint s, string exe, string displayName)
    {
        var existing = FindProfileForExe(s, exe);
        if (existing != nint.Zero) return existing;

        var info = Alloc(ProfileSize);
        var app = Alloc(AppSize);
        try
        {
            Marshal.WriteInt32(info, 0, (int)ProfileVersion);
            var name = ("Nyra - " + displayName).ToCharArray();
            Marshal.Copy(name, 0, info + 4, Math.Min(name.Length, 2047));
            Check(Fn<CreateProfileFn>(0xCC176068)(s, info, out var profile), "Profil anlegen");

            Marshal.WriteInt32(app, 0, (int)AppVersion);
            var exeName = exe.ToLowerInvariant().ToCharArray();
            Marshal.Copy(exeName, 0, app + OffAppName, Math.Min(exeName.Length, 2047));
            var friendly = displayName.ToCharArray();
            Marshal.Copy(friendly, 0, app + OffFriendly, Math.Min(friendly.Length, 2047));
            // If this step fails, the new profile already exists in the session, but the exception
            // stops Session before its save step.
            Check(Fn<CreateAppFn>(0x4347A9DE)(s, profile, app), "Programm eintragen");

            return profile;
        }
        finally
        {
            Marshal.FreeHGlobal(info);
            Marshal.FreeHGlobal(app);
        }
    }

    /// <summary>
    /// For "Game.EXE" and ID 255 the key is "nvapp:game.exe:000000FF"; RevertAll splits it at
    /// colons into three parts.
    /// </summary>
    static string BackupKey(string exe, uint id) => $"nvapp:{exe.ToLowerInvariant()}:{id:X8}";
    /// <summary>
    /// For ID 255 this gives "nvglobal:000000FF".
    /// </summary>
    static string GlobalKey(uint id) => $"nvglobal:{id:X8}";

    /// <summary>Setzt einen Wert im Nyra-Profil der Datei; der vorher geltende wird gemerkt.</summary>
    public static void SetForExe(string exe, string displayName, uint id, uint value) =>
        Session(s =>
        {
            var profile = EnsureProfile(s, exe, displayName);
            var current = Read(s, profile, id);
            var key = BackupKey(exe, id);
            // Only the first change records a backup, so later sets do not replace the value that
            // was in effect before any change.
            if (!BackupStore.Current.Extra.ContainsKey(key))
            {
                // A number is stored only when the profile itself holds a value that is not
                // predefined; otherwise "default", which makes a reset delete the override.
                BackupStore.Current.Extra[key] = current.Location is NvLocation.Current && !current.IsPredefined
                    ? current.Value?.ToString() ?? "default" : "default";
                // The backup is saved to disk before the driver value is written.
                BackupStore.Save();
            }
            WriteValue(s, profile, id, value);
            // The return value exists only to fit Session's Func signature.
            return true;
        }, save: true);

    /// <summary>Entfernt eine Sonder-Einstellung aus dem Nyra-Profil und stellt den alten Wert wieder her.</summary>
    public static void ResetForExe(string exe, uint id) =>
        Session(s =>
        {
            var profile = FindProfileForExe(s, exe);
            // Without a profile there is nothing to restore in the driver, but the backup entry is
            // still removed below.
            if (profile != nint.Zero)
            {
                var key = BackupKey(exe, id);
                // A stored number is written back; "default", a missing entry or text that does
                // not parse leads to deleting the setting instead.
                if (BackupStore.Current.Extra.TryGetValue(key, out var saved) && saved != "default"
                    && uint.TryParse(saved, out var value))
                    WriteValue(s, profile, id, value);
                else
                    DeleteValue(s, profile, id);
            }
            BackupStore.Current.Extra.Remove(BackupKey(exe, id));
            BackupStore.Save();
            return true;
        }, save: true);

    /// <summary>Setzt eine globale Einstellung; der vorher geltende Wert wird gemerkt.</summary>
    public static void SetGlobal(uint id, uint value) =>
        Session(s =>
        {
            Check(Fn<BaseProfileFn>(0xDA8466A0)(s, out var profile), "Basisprofil");
            var key = GlobalKey(id);
            if (!BackupStore.Current.Extra.ContainsKey(key))
            {
                var current = Read(s, profile, id);
                // Unlike the per-exe case, this checks only the location, not the predefined flag.
                BackupStore.Current.Extra[key] = current.Location is NvLocation.Current
                    ? current.Value?.ToString() ?? "default" : "default";
                BackupStore.Save();
            }
            WriteValue(s, profile, id, value);
            return true;
        }, save: true);

    /// <summary>Stellt eine globale Einstellung auf den gemerkten Wert zurück.</summary>
    public static void ResetGlobal(uint id) =>
        Session(s =>
        {
            Check(Fn<BaseProfileFn>(0xDA8466A0)(s, out var profile), "Basisprofil");
            var key = GlobalKey(id);
            if (BackupStore.Current.Extra.TryGetValue(key, out var saved) && saved != "default"
                && uint.TryParse(saved, out var value))
                WriteValue(s, profile, id, value);
            else
                DeleteValue(s, profile, id);
            BackupStore.Current.Extra.Remove(key);
            BackupStore.Save();
            return true;
        }, save: true);

    /// <summary>
    /// Stellt alle gesicherten globalen und programmbezogenen Einstellungen wieder her.
    /// Die angelegten Profile selbst bleiben bestehen.
    /// </summary>
    public static void RevertAll()
    {
        // The keys are copied first because each reset removes its own entry from Extra while the
        // loop runs.
        foreach (var key in BackupStore.Current.Extra.Keys.ToList())
        {
            // Each key is reset in its own session; a failure is logged and the remaining keys are
            // still processed.
            try
            {
                var parts = key.Split(':');
                // Keys with any other prefix or number of parts are skipped.
                if (parts[0] == "nvapp" && parts.Length == 3)
                    ResetForExe(parts[1], Convert.ToUInt32(parts[2], 16));
                else if (parts[0] == "nvglobal" && parts.Length == 2)
                    ResetGlobal(Convert.ToUInt32(parts[1], 16));
            }
            catch (Exception ex) { App.Log(ex); }
        }
    }

    // ------------------------ Eigenprüfung ------------------------

    internal static string TestRoundtrip() =>
        Session(s =>
        {
            // Uses a dummy executable so that the check goes through the same creation path as
            // real profiles.
            var profile = EnsureProfile(s, "nyra-selftest-dummy.exe", "SelfTest");
            try
            {
                WriteValue(s, profile, 0x10835002, 77);
                var back = Read(s, profile, 0x10835002);
                var canBeFound = FindProfileForExe(s, "nyra-selftest-dummy.exe") != nint.Zero;
                var name = ProfileName(s, profile);
                // The result has the form name|value|location|found, with the value as read back
                // after writing 77.
                return $"{name}|{back.Value}|{back.Location}|{canBeFound}";
            }
            finally
            {
                // The dummy profile is deleted and the session saved here even if a step above
                // threw, because Session was called without its save flag; both statuses are
                // ignored.
                Fn<DeleteProfileFn>(0x17093206)(s, profile);
                Fn<SessionFn>(0xFCBC7E14)(s);
            }
        });

    /// <summary>
    /// Opens a new session and is true when the dummy profile can no longer be found, which shows
    /// that the deletion was saved.
    /// </summary>
    internal static bool TestProfileGone() =>
        Session(s => FindProfileForExe(s, "nyra-selftest-dummy.exe") == nint.Zero);
}
