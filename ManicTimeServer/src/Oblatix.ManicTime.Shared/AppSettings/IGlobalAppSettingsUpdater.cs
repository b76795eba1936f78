namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>Reads like a snapshot and changes the settings of its scope; nothing is saved before <see cref="CommitAsync"/>.</summary>
public interface IGlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
{
	/// <summary>
	/// A null value is passed through; SetInvoicingLogo relies on this to remove the logo.
	/// </summary>
	void Update(string key, object? value);

	void Delete(string key, DeleteOptions options = DeleteOptions.None);

	void Merge(string json);

	string[] GetAllRootKeys();

	Task CommitAsync(CancellationToken cancellationToken = default);
}
