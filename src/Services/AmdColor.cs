#nullable disable
using System.Runtime.InteropServices;

namespace PcOptimizer.Services;

/// <summary>
/// Treiberregelung der Farbsättigung einer AMD-Karte über das ADL-SDK (atiadlxx.dll),
/// das mit dem Grafikkartentreiber mitgeliefert und hier nur dynamisch angebunden wird.
/// </summary>
internal static class AmdColor
{
	const int ADL_OK = 0;

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	delegate nint AllocFn(int size);
	/// <summary>
	/// Held in a static field so the delegate passed to native code stays alive for the lifetime of
	/// the ADL context.
	/// </summary>
	static readonly AllocFn Alloc = size => Marshal.AllocHGlobal(size);

	[DllImport("atiadlxx.dll")]
	static extern int ADL2_Main_Control_Create(AllocFn alloc, int enumConnectedAdapters, out nint context);
	[DllImport("atiadlxx.dll")]
	static extern int ADL2_Adapter_NumberOfAdapters_Get(nint context, out int count);
	[DllImport("atiadlxx.dll")]
	static extern int ADL2_Display_Color_Get(nint context, int adapter, int display, int colorType,
		out int current, out int def, out int min, out int max, out int step);
	[DllImport("atiadlxx.dll")]
	static extern int ADL2_Display_Color_Set(nint context, int adapter, int display, int colorType, int value);

	// ADL_DISPLAY_COLOR_SATURATION_VALUE – der einzige Farb-Wert, der hier angefasst wird.
	const int Saturation = 4;

	static nint _ctx;
	static readonly List<(int adapter, int display)> Targets = new();
	static readonly object Lock = new();

	/// <summary>Letzter Fehler, klar genug, um ihn dem Nutzer zu zeigen.</summary>
	public static string Error { get; private set; }

	public static bool Init()
	{
		try
		{
			// atiadlxx.dll kommt mit dem Grafikkartentreiber und wird gefunden,
			// wenn es wirklich eine AMD-Karte gibt – andernfalls schlaegt schon das Laden fehl.
			if (!NativeLibrary.TryLoad("atiadlxx.dll", out _))
			{
				Error = "Keine AMD-Grafikkarte gefunden.";
				return false;
			}

			// ENUM_CONNECTED: nur angeschlossene Monitore.
			if (ADL2_Main_Control_Create(Alloc, 1, out _ctx) != ADL_OK || _ctx == nint.Zero)
			{
				Error = "AMD-Treiber konnte nicht initialisiert werden.";
				return false;
			}

			if (ADL2_Adapter_NumberOfAdapters_Get(_ctx, out var n) != ADL_OK)
			{
				Error = "AMD-Treiber konnte nicht initialisiert werden.";
				return false;
			}

			// Adapter und Displays einzeln durchgehen statt blind raten – nur Kombinationen,
			// die einen Saettigungsbereich melden, werden uebernommen:
			for (int a = 0; a < Math.Min(n, 32); a++)
			for (int d = 0; d < 8; d++)
			{
				if (ADL2_Display_Color_Get(_ctx, a, d, Saturation, out _, out _, out _, out var max, out _) != ADL_OK || max <= 0) continue;
				Targets.Add((a, d));
			}
			if (Targets.Count == 0) Error = "Kein Bildschirm an der AMD-Karte gefunden.";
			return Targets.Count > 0;
		}
		catch (Exception ex) { Error = ex.Message; return false; }
	}

	static bool Read(out int cur, out int def, out int min, out int max)
	{
		cur = def = min = max = 0;
		foreach (var (a, d) in Targets)
			if (ADL2_Display_Color_Get(_ctx, a, d, Saturation, out cur, out def, out min, out max, out _) == ADL_OK) return true;
		return false;
	}

	/// <summary>
	/// Skala 0…100 mit dem Standard des Treibers bei 50 – die rohen Grenzen der Karte
	/// werden je Seite auf diese Skala umgerechnet.
	/// </summary>
	internal static int ToPercent(int v, int def, int min, int max)
		=> v < def ? 50 - (int)Math.Round(50.0 * (def - v) / Math.Max(1, def - min))
		           : 50 + (int)Math.Round(50.0 * (v - def) / Math.Max(1, max - def));

	/// <summary>
	/// Inverse of ToPercent. With min 0, def 100, max 200, 75 % gives 150. Rounding means a round
	/// trip can be off by one raw step.
	/// </summary>
	internal static int ToValue(int percent, int def, int min, int max)
		=> percent < 50 ? def - (int)Math.Round((50 - percent) / 50.0 * (def - min))
		                : def + (int)Math.Round((percent - 50) / 50.0 * (max - def));

	// ADL ist nicht thread-sicher – alle Zugriffe laufen unter demselben Lock.
	/// <summary>Skala 0…100 fuer die Anzeige – alles weitere rechnet die App in dieser Skala.</summary>
	public static int? GetPercent()
	{
		lock (Lock) return Read(out var c, out var d, out var mn, out var mx) ? ToPercent(c, d, mn, mx) : (int?)null;
	}

	/// <summary>Untere Grenze des Reglers – was der Treiber von der Sättigung übrig lässt.</summary>
	public static int MinPercent { get { lock (Lock) return Read(out _, out var d, out var mn, out var mx) ? ToPercent(mn, d, mn, mx) : 50; } }

	/// <summary>Bildschirm auf diesen Sättigungs-Wert stellen – alle an diesem Adapter. Schlägt die Änderung fehl, meldet es.</summary>
	public static void SetPercent(int percent)
	{
		lock (Lock)
			foreach (var (a, d) in Targets)
			{
				if (ADL2_Display_Color_Get(_ctx, a, d, Saturation, out _, out var def, out var mn, out var mx, out _) != ADL_OK) continue;
				// Each display is re-queried for its own range, and the result is clamped into it
				// so out-of-range percents never reach the driver. The first rejection throws and
				// skips the remaining targets.
				var rc = ADL2_Display_Color_Set(_ctx, a, d, Saturation, Math.Clamp(ToValue(percent, def, mn, mx), mn, mx));
				if (rc != ADL_OK) throw new InvalidOperationException($"AMD-Treiber hat abgelehnt (Status {rc}).");
			}
	}
}
