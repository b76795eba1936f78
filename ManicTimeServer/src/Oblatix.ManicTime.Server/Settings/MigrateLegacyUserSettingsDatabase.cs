/*
 * Reads and writes legacy per-user settings documents through the shared document database.
 * Configure registers how a UserSettings document is stored. Its id is the owner id and it has no
 * sequence. The owner is derived from OwnerId. The timestamp is kept as document metadata rather
 * than in the serialized body, and each new timestamp is the next value after the current one. On
 * load, OwnerId and Timestamp are restored from that metadata.
 */
using System;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Settings;

public class MigrateLegacyUserSettingsDatabase : IDocumentDatabase
{
	private readonly DocumentDatabase _documentDatabase;

	public MigrateLegacyUserSettingsDatabase(DocumentDatabase documentDatabase)
	{
		_documentDatabase = documentDatabase;
	}

	public async Task<UserSettings[]> GetSettingsForAllUsers(CancellationToken cancellationToken)
	{
		return await _documentDatabase.GetAsync<UserSettings>(DocumentQuery.All, cancellationToken)
			.ConfigureAwait(false);
	}

	public async Task<UserSettings> SaveSettings(UserSettings userSettings, CancellationToken cancellationToken)
	{
		return await _documentDatabase.UpdateAsync(userSettings, cancellationToken).ConfigureAwait(false);
	}

	void IDocumentDatabase.Configure()
	{
		// The second timestamp lambda parses the current timestamp and advances it with Next,
		// producing the value stored on each update.
		_documentDatabase.Configure(DocumentConfiguration.Create<UserSettings>()
			.SetDocumentType("UserSettings")
			.SetId((Expression<Func<UserSettings, object>>)(t => t.OwnerId), false)
			.DisableSequence()
			.SetComputedOwner(a => a.OwnerId.ToString())
			.SetComputedTimestamp(a => a.Timestamp?.Format(), a => RandomSequence.Parse(a).Next().Format())
			.DoNotSerialize((Expression<Func<UserSettings, object>>)(t => t.Timestamp))
			.SetUpdateDocumentMetadata((a, c) =>
			{
				// int.Parse throws if a stored id is not numeric, since the id always comes from
				// OwnerId.
				a.OwnerId = int.Parse(c.Id);
				a.Timestamp = RandomSequence.Parse(c.Timestamp);
				return a;
			}));
	}
}
