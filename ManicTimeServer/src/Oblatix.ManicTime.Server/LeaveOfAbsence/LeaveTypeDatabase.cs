/*
 * Stores leave types as "LeaveType" documents in a caching document database, each owned by the
 * tenant in its UserId, and filters reads and deletes by the tenant of the current request.
 * Configure builds the underlying database from the document mapping. It must run before any other
 * method, because the field it sets starts as null. Cached entries expire after five minutes, and
 * results become LeaveType values carrying only id, name and colour.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>The leave types, documents of type "LeaveType" owned by their tenant.</summary>
public class LeaveTypeDatabase : IDocumentDatabase
{
	private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
	private readonly TenantAccessor _tenantAccessor;
	private DocumentDatabaseWithCaching<LeaveTypeDto, int, LeaveTypeDto> _documentDatabase = null!;

	public LeaveTypeDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory, TenantAccessor tenantAccessor)
	{
		_documentDatabaseFactory = documentDatabaseFactory;
		_tenantAccessor = tenantAccessor;
	}

	/// <summary>The leave types of the current tenant (all of them when the tenant is everybody).</summary>
	public async Task<LeaveType[]> GetAllAsync(CancellationToken cancellationToken)
	{
		using (Profiler.Task("LeaveTypeDatabase.GetAllAsync"))
		{
			// A null tenant sees every tenant's documents; otherwise only documents with a
			// matching UserId are kept, e.g. tenant 7 gets UserId 7 but not 9.
			var tenant = _tenantAccessor.Tenant?.UserId;
			var leaveTypes = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
			return leaveTypes
				.Where(a => tenant == null || a.UserId == tenant)
				.OrderBy(a => a.Id)
				.Select(a => a.CreateLeaveType())
				.ToArray();
		}
	}

	/// <summary>The leave type with the id; null when there is none (or it is another tenant's).</summary>
	public async Task<LeaveType?> GetAsync(int id, CancellationToken cancellationToken)
	{
		using (Profiler.Task("LeaveTypeDatabase.GetAsync"))
		{
			var tenant = _tenantAccessor.Tenant?.UserId;
			var dto = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
			// A document of another tenant is reported as missing, the same as no document, so
			// callers cannot tell the two apart.
			return dto == null || (tenant != null && dto.UserId != tenant) ? null : dto.CreateLeaveType();
		}
	}

	/// <summary>Saves a new leave type of the tenant <paramref name="userId"/>.</summary>
	public async Task<LeaveType> CreateAsync(int userId, string name, string color, CancellationToken cancellationToken)
	{
		using (Profiler.Task("LeaveTypeDatabase.CreateAsync"))
		{
			// Id, timestamp and update time are left at their defaults here; the returned dto is
			// the one the database gives back.
			var created = await _documentDatabase.CreateAsync(new LeaveTypeDto { UserId = userId, Name = name, Color = color }, cancellationToken).ConfigureAwait(false);
			return created.CreateLeaveType();
		}
	}

	/// <summary>Deletes the leave types of the current tenant (all of them when the tenant is everybody).</summary>
	public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
	{
		using (Profiler.Task("LeaveTypeDatabase.DeleteAllForTenantAsync"))
		{
			var tenant = _tenantAccessor.Tenant.UserId;
			var leaveTypes = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
			// All matching documents are read first and then deleted in one batch; with no match
			// the batch is empty.
			await _documentDatabase.ExecuteBatchAsync(leaveTypes
				.Where(a => tenant == null || a.UserId == tenant)
				.Select(DocumentDatabaseBatchCommand.Delete)
				.ToArray(), cancellationToken).ConfigureAwait(false);
		}
	}

	public void Configure()
	{
		// The owner is computed from UserId, and UserId is kept out of the serialized body, as is
		// the timestamp, whose next value is derived from the previous one through RandomSequence.
		var documentConfiguration = DocumentConfiguration.Create<LeaveTypeDto>()
			.SetDocumentType("LeaveType")
			.SetId(a => a.Id)
			.SetComputedOwner(a => a.UserId.ToString())
			.DoNotSerialize(a => a.UserId)
			.SetComputedTimestamp(a => a.Timestamp, a => RandomSequence.Parse(a).Next().Format())
			.DoNotSerialize(a => a.Timestamp)
			.SetUpdatedUtcTime(a => a.UpdatedUtcTime)
			.SetUpdateDocumentMetadata((a, c) =>
			{
				// The stored id and owner are converted back into the dto's int fields.
				a.Id = Convert.ToInt32(c.Id);
				a.UserId = Convert.ToInt32(c.Owner);
				a.Timestamp = c.Timestamp;
				a.UpdatedUtcTime = c.UpdatedUtcTime;
				return a;
			});

		_documentDatabase = _documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create(
			configuration: documentConfiguration,
			convertToDocument: a => a,
			convertId: Convert.ToInt32,
			convertResultFromDocument: a => a,
			convertIdFrom: Convert.ToString,
			idFromResult: a => a.Id,
			timestampFromResult: a => RandomSequence.Parse(a.Timestamp),
			updatedUtcTimeFromResult: a => a.UpdatedUtcTime,
			cacheExpireAfter: TimeSpan.FromMinutes(5)));
	}
}
