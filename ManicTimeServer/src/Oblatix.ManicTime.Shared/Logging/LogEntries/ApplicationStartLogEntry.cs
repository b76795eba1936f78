/*
 * Log entry text naming the application, operating system and .NET runtime versions at startup.
 */
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Shared.Logging.LogEntries;

public class ApplicationStartLogEntry
{
	public override string ToString()
	{
		return "Application started. Version " + SystemInfo.Current.ApplicationVersionString + ", " + Environment.OSVersion + ", .NET " + Environment.Version;
	}
}
