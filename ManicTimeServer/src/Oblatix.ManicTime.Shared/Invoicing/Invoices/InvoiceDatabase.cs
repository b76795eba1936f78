/*
 * Stores invoices per tenant through a cached document database. Configure must run before any
 * other call, because it creates _documentDatabase. Every read passes through IsOfTenant, so one
 * tenant never gets, overwrites or deletes another's invoice, while a null tenant sees all.
 * SaveAsync inserts when Id is 0; otherwise it rewrites the stored document and carries over its
 * owner and timestamp.
 */
using System.Data;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Shared.Invoicing.Invoices;

/// <summary>The invoices, documents of type "Invoice" owned by their tenant; ids are numbered in order of creation.</summary>
public class InvoiceDatabase : IDocumentDatabase
{
	private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
	private readonly TenantAccessor _tenantAccessor;
	/// <summary>
	/// Null until Configure assigns it; calling any other method earlier throws
	/// NullReferenceException.
	/// </summary>
	private DocumentDatabaseWithCaching<InvoiceDto, int, InvoiceDto> _documentDatabase = null!;

	public InvoiceDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory, TenantAccessor tenantAccessor)
	{
		_documentDatabaseFactory = documentDatabaseFactory;
		_tenantAccessor = tenantAccessor;
	}

	/// <summary>The invoices of the current tenant (all of them when the tenant is everybody).</summary>
	public async Task<Invoice[]> GetAllAsync(CancellationToken cancellationToken)
	{
		using (Profiler.Task("InvoiceDatabase.GetAllAsync"))
		{
			// Loads every tenant's invoices, then filters them in memory.
			var invoices = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
			return invoices
				.Where(IsOfTenant)
				.Select(a => a.CreateInvoice())
				.ToArray();
		}
	}

	/// <summary>The invoice with the id; null when there is none (or it is another tenant's).</summary>
	public async Task<Invoice?> GetAsync(int id, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("InvoiceDatabase.GetAsync"))
		{
			var dto = await GetDtoAsync(id, cancellationToken).ConfigureAwait(false);
			return dto?.CreateInvoice();
		}
	}

	/// <summary>Creates an invoice without an id (it takes the next one), or overwrites the stored one with its id; returns it as saved.</summary>
	public async Task<Invoice> SaveAsync(Invoice invoice, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("InvoiceDatabase.SaveAsync"))
		{
			if (invoice.Id == 0)
			{
				// A new invoice is owned by the current tenant; CreateInvoice copies the id the
				// store assigned into the returned invoice.
				var created = await _documentDatabase.CreateAsync(new InvoiceDto { UserId = _tenantAccessor.Tenant.UserId, Invoice = invoice }, cancellationToken)
					.ConfigureAwait(false);
				return created.CreateInvoice();
			}

			// Reloading first keeps the stored owner and timestamp. An invoice that is missing, or
			// that belongs to another tenant, throws DBConcurrencyException instead of being
			// created.
			var current = await GetDtoAsync(invoice.Id, cancellationToken).ConfigureAwait(false)
				?? throw new DBConcurrencyException($"Invoice {invoice.Id} not found");
			var updated = await _documentDatabase.UpdateAsync(new InvoiceDto
			{
				Id = current.Id,
				UserId = current.UserId,
				Invoice = invoice,
				Timestamp = current.Timestamp
			}, cancellationToken).ConfigureAwait(false);
			return updated.CreateInvoice();
		}
	}

	/// <summary>Deletes the invoice with the id, if the current tenant has it.</summary>
	public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("InvoiceDatabase.DeleteAsync"))
		{
			var dto = await GetDtoAsync(id, cancellationToken).ConfigureAwait(false);
			if (dto != null)
			{
				await _documentDatabase.DeleteAsync(dto, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	/// <summary>
	/// Maps InvoiceDto to a stored document. UserId becomes the owner and Timestamp is computed, so
	/// both are left out of the serialized body and restored by the metadata callback. Results are
	/// cached for five minutes.
	/// </summary>
	public void Configure()
	{
		var documentConfiguration = DocumentConfiguration.Create<InvoiceDto>()
			.SetDocumentType("Invoice")
			.SetId(a => a.Id, false)
			.SetComputedOwner(a => a.UserId?.ToString())
			.DoNotSerialize(a => a.UserId)
			.SetComputedTimestamp(a => a.Timestamp, a => RandomSequence.Parse(a).Next().Format())
			.DoNotSerialize(a => a.Timestamp)
			.SetUpdatedUtcTime(a => a.UpdatedUtcTime)
			.SetUpdateDocumentMetadata((a, c) =>
			{
				// Copies the store's id, owner, timestamp and update time back into the DTO.
				a.Id = Convert.ToInt32(c.Id);
				// A missing owner means the invoice has no tenant.
				a.UserId = c.Owner == null ? null : Convert.ToInt32(c.Owner);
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

	private async Task<InvoiceDto?> GetDtoAsync(int id, CancellationToken cancellationToken)
	{
		var dto = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
		return dto != null && IsOfTenant(dto) ? dto : null;
	}

	private bool IsOfTenant(InvoiceDto dto)
	{
		// With a null tenant every invoice passes; tenant 7 sees only invoices whose UserId is 7.
		var tenant = _tenantAccessor.Tenant.UserId;
		return tenant == null || dto.UserId == tenant;
	}
}
