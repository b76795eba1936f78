using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// Keeps the one <see cref="ServerSettings"/> document of older servers (document type "ServerSettings", id "1"), which
/// <see cref="MigrateFromServerSettingsToGlobalAppSettingsService"/> reads, marks as migrated and later deletes.
/// </summary>
public class ServerSettingsService : IServerSettingsService, ICacheThings, IDocumentDatabase
{
	/// <summary>
	/// Every save goes to this one fixed id, so there is never more than one ServerSettings
	/// document; the migration's SingleOrDefault relies on that.
	/// </summary>
	private const string DocumentId = "1";

	private readonly DocumentDatabase _documentDatabase;

	public ServerSettingsService(DocumentDatabase documentDatabase)
	{
		_documentDatabase = documentDatabase;
	}

	public Task SaveAsync(ServerSettings serverSettings, CancellationToken cancellationToken)
	{
		return _documentDatabase.UpdateAsync(serverSettings, cancellationToken);
	}

	void IDocumentDatabase.Configure()
	{
		_documentDatabase.Configure(DocumentConfiguration.Create<ServerSettings>()
			.SetDocumentType("ServerSettings")
			.SetId(_ => DocumentId)
			.DisableSequence());
	}
}
