namespace Oblatix.ManicTime.Server.Settings;

/// <summary>The server settings document older servers kept (now moved to the global settings at start).</summary>
public interface IServerSettingsService
{
	/// <summary>
	/// Saves the whole settings document it is given.
	/// </summary>
	Task SaveAsync(ServerSettings serverSettings, CancellationToken cancellationToken);
}
