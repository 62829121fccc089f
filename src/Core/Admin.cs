using System.Diagnostics;
using System.Text;
using System.Security.Principal;

namespace PcOptimizer.Core;

internal static class Admin
{
    /// <summary>
    /// Checked once at type initialization; the value does not change while the process runs.
    /// </summary>
    public static bool IsElevated { get; } = Check();

    private static bool Check()
    {
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Startet die eigene EXE mit Administratorrechten neu und beendet die aktuelle Instanz.</summary>
    public static bool RestartElevated(Action exitCurrent)
    {
        // The mutex has to be released before the new process starts; otherwise the new instance
        // sees itself as a duplicate and exits.
        App.ReleaseSingleInstance();   // Mutex freigeben, sonst läuft die neue Instanz weg
        try
        {
            var psi = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" };
            Process.Start(psi);
            // The current instance exits only after the elevated start succeeded; if the UAC
            // prompt is cancelled it keeps running.
            exitCurrent();
            return true;
        }
        catch (System.ComponentModel.Win32Exception) { return false; }   // UAC abgebrochen
    }

    /// <summary>Führt ein PowerShell-Skript aus; die Ausgabe kommt als UTF-8.</summary>
    public static (int ExitCode, string Output) RunPs(string script)
    {
        // EncodedCommand expects Base64 of UTF-16LE, which is why Encoding.Unicode is used, and it
        // avoids any quoting of the script.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(
            "$ProgressPreference='SilentlyContinue';[Console]::OutputEncoding=[Text.Encoding]::UTF8;" + script));
        return Run("powershell.exe", $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encoded}");
    }

    /// <summary>Startet ein Konsolenprogramm ohne Fenster und liefert Exitcode und
    /// Ausgabe (stdout + stderr). Nur bei PowerShell wird die Ausgabe als UTF-8 gelesen.</summary>
    public static (int ExitCode, string Output) Run(string file, string args)
    {
        var psi = new ProcessStartInfo(file, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = file.Equals("powershell.exe", StringComparison.OrdinalIgnoreCase) ? Encoding.UTF8 : null
        };
        using var p = Process.Start(psi)!;
        // Erst beide Pipes parallel leeren, DANN warten – robust gegen Pipe-Puffer-Deadlocks
        var readOut = p.StandardOutput.ReadToEndAsync();
        var readErr = p.StandardError.ReadToEndAsync();
        // DISM kann viele Minuten laufen – alle anderen Aufrufe warten höchstens 120 s.
        bool exited = p.WaitForExit(file.Equals("dism.exe", StringComparison.OrdinalIgnoreCase) ? 1_800_000 : 120_000);
        // Nach Ablauf wird der Prozessbaum beendet, sonst warten die Pipes weiter auf ihn.
        if (!exited) p.Kill(entireProcessTree: true);
        // The output is stdout followed by stderr, not interleaved in the order it was written.
        return (exited ? p.ExitCode : -1, readOut.Result + readErr.Result);
    }
}
