/*
 * Renders an invoice as a PDF, either from a stored invoice found by id or from unsaved values in
 * the request body. Both paths build an InvoicePdfViewModel from the invoice, the logo in the
 * settings snapshot, a translation mapper that includes invoice translations, and the display
 * decimal separator and date format. They pass it to InvoicePdfGenerator and return the bytes as a
 * JSON array of decimal strings, with a Content-Disposition header that carries the file name.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Invoicing;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Invoicing.Models;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Invoicing.Invoices;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Invoicing;

partial class InvoicesController
{
    [HttpPost("toPdf")]
    public async Task<string[]> CreatePdf(int id, CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.ViewInvoices, cancellationToken);

        // An unknown id ends the request with NotFoundException.
        var invoice = await _invoiceDatabase.GetAsync(id, cancellationToken)
            ?? throw new NotFoundException($"Invoice {id} does not exist.");
        var snapshot = _globalAppSettings.GetSnapshot();
        var translation = await _translationCache.GetTranslationAsync(includeInvoiceTranslations: true, cancellationToken);
        var invoicePdfModel = new InvoicePdfViewModel(invoice, snapshot.GetInvoicingLogo(), translation.Mapper,
            snapshot.GetDisplayDecimalSeparator(), snapshot.GetDisplayDateFormat());
        var pdfBytes = InvoicePdfGenerator.CreatePdf(invoicePdfModel);
        // The body is JSON, not PDF bytes; the Content-Disposition header only supplies the file
        // name, for example "Invoice42.pdf" for invoice number 42.
        Response.ContentType = MediaTypes.ApplicationJson;
        Response.Headers.Add("Content-Disposition", $"attachment; filename=Invoice{invoice.InvoiceNumber}.pdf");
        // Browser script reading a cross-origin response can only see Content-Disposition if this
        // header lists it.
        Response.Headers.Add("Access-Control-Expose-Headers", "Content-Disposition");

        // Each byte becomes its decimal text, so the byte 255 is sent as "255" and the client must
        // turn the array back into bytes.
        return pdfBytes.Select(a => a.ToString()).ToArray();
    }

    [HttpPost("toPdfFromValues")]
    public async Task<string[]> CreatePdfFromValues([FromBody] InvoiceModel viewModel, CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.ViewInvoices, cancellationToken);

        // The invoice is built in memory only and is never saved, which lets an invoice be
        // rendered before it is stored.
        var invoice = Invoice.CreateNew(
            viewModel.Client == null
                ? null
                : new InvoiceClient(viewModel.Client.Id, viewModel.Client.Name, viewModel.Client.Address),
            viewModel.Currency, viewModel.CurrencySignPositionRight, viewModel.From,
            viewModel.InvoiceNumber, viewModel.InvoiceDate, viewModel.DueDate,
            viewModel.Items?.Select(a => new InvoiceItem(a.Name, a.Quantity, a.Rate, a.Notes, a.Taxes)).ToArray(),
            viewModel.Reference, viewModel.Discount, viewModel.Notes, viewModel.Payments);
        var snapshot = _globalAppSettings.GetSnapshot();
        var translation = await _translationCache.GetTranslationAsync(includeInvoiceTranslations: true, cancellationToken);
        var invoicePdfModel = new InvoicePdfViewModel(invoice, snapshot.GetInvoicingLogo(), translation.Mapper,
            snapshot.GetDisplayDecimalSeparator(), snapshot.GetDisplayDateFormat());
        var pdfBytes = InvoicePdfGenerator.CreatePdf(invoicePdfModel);
        Response.ContentType = MediaTypes.ApplicationJson;
        Response.Headers.Add("Content-Disposition", $"attachment; filename=Invoice{invoice.InvoiceNumber}.pdf");
        Response.Headers.Add("Access-Control-Expose-Headers", "Content-Disposition");

        return pdfBytes.Select(a => a.ToString()).ToArray();
    }
}
