/*
 * Stores one document per user and environment, keyed "userId/environmentId", recording the
 * storage folder id and the newest screenshot sequence. Reads go straight to the document
 * database. SaveAsync runs its read-then-write behind one lock, so concurrent uploads for the same
 * environment can neither both create a document nor overwrite a newer sequence.
 */
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>The screenshot documents, of type "Screenshot", one a user and environment, owned by the user.</summary>
public class ScreenshotsDatabase : IDocumentDatabase
{
	private readonly DocumentDatabase _documentDatabase;
	private readonly AsyncLock _saveLock = new();

	public ScreenshotsDatabase(DocumentDatabase documentDatabase)
	{
		_documentDatabase = documentDatabase;
	}

	public void Configure()
	{
		// Ids are given by the document rather than generated, and each document's owner is its
		// UserId.
		_documentDatabase.Configure(DocumentConfiguration.Create<ScreenshotDocument>()
			.SetDocumentType("Screenshot")
			.SetId(a => a.Id)
			.DisableSequence()
			.SetComputedOwner(a => a.UserId));
	}

	public async Task<ScreenshotDocument[]> GetAllAsync(CancellationToken cancellationToken)
	{
		using (Profiler.Task("ScreenshotsDatabase.GetAllAsync"))
		{
			return await _documentDatabase.GetAsync<ScreenshotDocument>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
		}
	}

	public async Task<ScreenshotDocument[]> GetByUserAsync(string userId, CancellationToken cancellationToken)
	{
		using (Profiler.Task("ScreenshotsDatabase.GetByUserAsync"))
		{
			// Loads every screenshot document and filters by user in memory.
			return (await _documentDatabase.GetAsync<ScreenshotDocument>(DocumentQuery.All, cancellationToken).ConfigureAwait(false))
				.Where(a => a.UserId == userId)
				.ToArray();
		}
	}

	public async Task<ScreenshotDocument?> GetAsync(string userId, string environmentId, CancellationToken cancellationToken)
	{
		using (Profiler.Task("ScreenshotsDatabase.GetAsync"))
		{
			// At most one document can match, since the id is derived from the user and
			// environment.
			return (await _documentDatabase.GetAsync<ScreenshotDocument>(DocumentQuery.ByIds(ScreenshotDocument.CreateId(userId, environmentId)), cancellationToken).ConfigureAwait(false))
				.SingleOrDefault();
		}
	}

	/// <summary>Notes a screenshot uploaded for the user's environment; the first one gets the environment its storage folder.</summary>
	public async Task<ScreenshotDocument> SaveAsync(string userId, string environmentId, DateTimeOffset time, long sequence, CancellationToken cancellationToken)
	{
		using (Profiler.Task("ScreenshotsDatabase.SaveAsync"))
		using (await _saveLock.LockAsync(cancellationToken).ConfigureAwait(false))
		{
			var document = await GetAsync(userId, environmentId, cancellationToken).ConfigureAwait(false);
			var isNew = document == null;
			// A new environment gets a fresh storage id: a GUID written as 32 hex digits without
			// hyphens.
			document ??= new ScreenshotDocument
			{
				Id = ScreenshotDocument.CreateId(userId, environmentId),
				UserId = userId,
				EnvironmentId = environmentId,
				StorageId = Guid.NewGuid().ToString("N")
			};
			// The sequence only moves forward: with 10 stored, an upload of 8 leaves 10 and its
			// time in place, while 10 or 12 replaces both. The document is written either way.
			if (document.Sequence == null || sequence >= document.Sequence)
			{
				document.Sequence = sequence;
				document.LastScreenshotTime = time;
			}

			return (await _documentDatabase.ExecuteBatchAsync(new[] { isNew ? DocumentDatabaseBatchCommand.Create(document) : DocumentDatabaseBatchCommand.Update(document) }, cancellationToken).ConfigureAwait(false)).Single();
		}
	}
}
