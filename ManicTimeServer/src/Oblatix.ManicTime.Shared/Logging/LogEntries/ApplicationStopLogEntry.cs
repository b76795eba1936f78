/*
 * Log entry text written when the application stops.
 */
namespace Oblatix.ManicTime.Shared.Logging.LogEntries;

public class ApplicationStopLogEntry
{
	public override string ToString()
	{
		return "Application stopped.";
	}
}
