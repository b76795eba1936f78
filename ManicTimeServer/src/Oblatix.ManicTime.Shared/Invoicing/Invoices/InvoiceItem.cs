namespace Oblatix.ManicTime.Shared.Invoicing.Invoices;

/// <summary>A line of an invoice: what was done (e.g. billable tagged time), how much of it (e.g. hours) at which rate, and the taxes on it.</summary>
public record InvoiceItem(string Name, decimal Quantity, decimal Rate, string? Notes, InvoiceTax[]? Taxes);
