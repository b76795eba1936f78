namespace Oblatix.ManicTime.Shared.Invoicing.Invoices;

/// <summary>An invoice as stored; <see cref="UserId"/> is the tenant it belongs to (null: no multitenancy).</summary>
public class InvoiceDto
{
	public int Id { get; set; }

	public int? UserId { get; set; }

	public Invoice Invoice { get; set; } = null!;

	public string? Timestamp { get; set; }

	public DateTime UpdatedUtcTime { get; set; }

	/// <summary>
	/// The stored Invoice can still hold Id 0 from when it was created, so the document's Id is the
	/// one used.
	/// </summary>
	public Invoice CreateInvoice() => Invoice with { Id = Id };
}
