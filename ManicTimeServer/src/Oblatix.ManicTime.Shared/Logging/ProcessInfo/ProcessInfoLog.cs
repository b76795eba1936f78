namespace Oblatix.ManicTime.Shared.Logging.ProcessInfo;

/// <summary>Switch for the periodic process information log entries; the server turns it off.</summary>
public static class ProcessInfoLog
{
	/// <summary>
	/// Static, so one setting holds for the whole process.
	/// </summary>
	public static bool Disabled { get; set; }
}
