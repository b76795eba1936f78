/*
 * A tax on an invoice item: optional id, name and rate.
 */
namespace Oblatix.ManicTime.Shared.Invoicing.Invoices;

public record InvoiceTax(string? Id, string Name, decimal Rate);
