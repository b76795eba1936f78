namespace Oblatix.ManicTime.Shared;

/// <summary>The database provider the server uses when the settings name none; this server keeps its data in SQLite.</summary>
public static class StorageConfigurationService
{
	/// <summary>
	/// The value is settable, so a change affects every later read of the default.
	/// </summary>
	public static string DefaultProviderName { get; set; } = "SQLite";
}
