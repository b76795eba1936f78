/*
 * An invoice logo image: its file name and raw bytes.
 */
namespace Oblatix.ManicTime.Shared.Invoicing.Invoices;

public record InvoiceLogo(string Filename, byte[] FileContents);
