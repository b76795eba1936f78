namespace Oblatix.ManicTime.Shared.Invoicing.Invoices;

/// <summary>Whom an invoice is billed to: the client's id in the web UI, name and (multi-line) address.</summary>
public record InvoiceClient(string? Id, string? Name, string? Address);
