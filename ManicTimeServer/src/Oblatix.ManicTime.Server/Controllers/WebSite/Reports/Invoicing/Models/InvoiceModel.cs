using Oblatix.ManicTime.Shared.Invoicing.Invoices;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Invoicing.Models;

/// <summary>The invoice form of the web UI: a new invoice (no <see cref="Id"/>) or a change to a saved one.</summary>
public class InvoiceModel
{
	public int? Id { get; set; }
	public InvoiceClient? Client { get; set; }
	/// <summary>
	/// null! only silences the nullable check, so a request without a currency leaves this null.
	/// </summary>
	public Currency Currency { get; set; } = null!;
	public bool CurrencySignPositionRight { get; set; }
	public string? From { get; set; }
	/// <summary>
	/// Defaults to empty, which names the PDF "Invoice.pdf".
	/// </summary>
	public string InvoiceNumber { get; set; } = "";
	public DateTime InvoiceDate { get; set; }
	public DateTime DueDate { get; set; }
	public InvoiceItem[]? Items { get; set; }
	public string? Reference { get; set; }
	public decimal Discount { get; set; }
	public string? Notes { get; set; }
	public InvoicePayment[]? Payments { get; set; }
}
