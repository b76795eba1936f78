/*
 * Registers defaults for the data path, web host and authentication type, and reads path, activity
 * date, authentication and demo settings from a snapshot. LogsDir and DatabaseFile build on
 * DataDir, and ManicTimeAuthenticationEnabled builds on AuthenticationType.
 */
using System.Globalization;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static partial class GlobalAppSettingsExtensions
{
	public static void SetSharedDefaults(this GlobalAppSettings appSettings)
	{
		// Each Update in the chain returns the value the next one works on, and the final result
		// is stored back in Defaults.
		appSettings.Defaults = appSettings.Defaults
			.Update("paths.dataDir", "Data")
			.Update("web.host.protocol", "http")
			.Update("web.host.hostName", "+")
			.Update("web.host.portNumber", 8080)
			.Update("web.host.virtualDir", "")
			.Update("web.authentication.type", "ManicTime");
	}

	public static string DataDir(this IGlobalAppSettingsSnapshot settings)
	{
		return Paths.GetAbsolutePath(settings.Get<string>("paths.dataDir"));
	}

	public static string LogsDir(this IGlobalAppSettingsSnapshot settings)
	{
		var logsDir = settings.Get<string?>("paths.logsDir");
		// A null or empty "paths.logsDir" falls back to a Logs folder inside the data directory.
		return string.IsNullOrEmpty(logsDir) ? Path.Combine(settings.DataDir(), "Logs") : Paths.GetAbsolutePath(logsDir);
	}

	public static string DatabaseFile(this IGlobalAppSettingsSnapshot settings)
	{
		return Path.Combine(settings.DataDir(), "ManicTimeServer.db");
	}

	public static DateTime? MinActivityDate(this IGlobalAppSettingsSnapshot settings)
	{
		var value = settings.Get<string?>("general.minActivityDate");
		// Only the exact form yyyy-MM-dd is accepted, with invariant culture; any other text makes
		// ParseExact throw a FormatException.
		return string.IsNullOrEmpty(value) ? null : DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
	}

	public static string AuthenticationType(this IGlobalAppSettingsSnapshot settings)
	{
		return settings.Get<string>("web.authentication.type");
	}

	public static bool ManicTimeAuthenticationEnabled(this IGlobalAppSettingsSnapshot settings)
	{
		// The comparison is ordinal and case-sensitive, so "manictime" does not match.
		return settings.AuthenticationType() == "ManicTime";
	}

	public static bool DemoEnabled(this IGlobalAppSettingsSnapshot settings)
	{
		return settings.Get<bool>("demo.enabled");
	}
}
