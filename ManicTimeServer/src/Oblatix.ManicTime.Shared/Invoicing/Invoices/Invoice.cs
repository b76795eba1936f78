namespace Oblatix.ManicTime.Shared.Invoicing.Invoices;

/// <summary>
/// An invoice: who it is from and to, its number, dates and currency, the items billed (e.g. billable tagged time),
/// a discount in percent on all items, notes and the payments received. <see cref="Id"/> is 0 until it is saved.
/// </summary>
public record Invoice
{
	public int Id { get; init; }
	public InvoiceClient? Client { get; init; }
	/// <summary>
	/// Set by CreateNew and Update; only a bare new Invoice leaves it unset.
	/// </summary>
	public Currency Currency { get; init; } = null!;
	public bool CurrencySignPositionRight { get; init; }
	public string From { get; init; } = "";
	public string InvoiceNumber { get; init; } = "";
	public DateTime InvoiceDate { get; init; }
	public DateTime DueDate { get; init; }
	public InvoiceItem[] Items { get; init; } = Array.Empty<InvoiceItem>();
	public string? Reference { get; init; }
	public decimal Discount { get; init; }
	public string? Notes { get; init; }
	public InvoicePayment[] Payments { get; init; } = Array.Empty<InvoicePayment>();

	public static Invoice CreateNew(InvoiceClient? client, Currency currency, bool currencySignPositionRight, string? from,
		string invoiceNumber, DateTime invoiceDate, DateTime dueDate, InvoiceItem[]? items, string? reference, decimal discount,
		string? notes, InvoicePayment[]? payments)
	{
		// Goes through Update, so a new invoice gets the same defaults for a missing from, items
		// and payments. Id stays 0, which SaveAsync takes to mean a new invoice.
		return new Invoice().Update(client, currency, currencySignPositionRight, from, invoiceNumber, invoiceDate, dueDate, items,
			reference, discount, notes, payments);
	}

	/// <summary>The invoice with the given values, keeping its id.</summary>
	public Invoice Update(InvoiceClient? client, Currency currency, bool currencySignPositionRight, string? from,
		string invoiceNumber, DateTime invoiceDate, DateTime dueDate, InvoiceItem[]? items, string? reference, decimal discount,
		string? notes, InvoicePayment[]? payments)
	{
		// A copy, so this invoice is left unchanged and the copy keeps its Id, the one property
		// not listed.
		return this with
		{
			Client = client,
			Currency = currency,
			CurrencySignPositionRight = currencySignPositionRight,
			From = from ?? "",
			InvoiceNumber = invoiceNumber,
			InvoiceDate = invoiceDate,
			DueDate = dueDate,
			Items = items ?? Array.Empty<InvoiceItem>(),
			Reference = reference,
			Discount = discount,
			Notes = notes,
			Payments = payments ?? Array.Empty<InvoicePayment>()
		};
	}
}
