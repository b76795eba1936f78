/*
 * HTTP endpoints that read, create, update, clone and delete invoices, and that read or write the
 * invoice tax list and invoice translations kept in app settings. Reads assert the ViewInvoices
 * permission. Writes first ask whether ModifyNotAllowed is granted and, if so, stop without error
 * before asserting ViewInvoices. Settings writes go through an updater that is committed and then
 * disposed; it comes from GetUpdaterAsync when multitenancy is enabled and from the global-scope
 * variant otherwise. Invoice writes build Invoice values from request models through
 * Invoice.CreateNew or Update, copying client and items into new InvoiceClient and InvoiceItem
 * objects.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Invoicing.Models;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Invoicing.Invoices;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Invoicing;

partial class InvoicesController
{
    [HttpGet]
    public async Task<Invoice?> GetInvoice(int? id, CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.ViewInvoices, cancellationToken);

        // A request without an id gets a null result instead of an error, but only after
        // authorization has passed.
        if (!id.HasValue)
        {
            return null;
        }

        return await _invoiceDatabase.GetAsync(id.Value, cancellationToken);
    }

    [HttpGet("all")]
    public async Task<Invoice[]> GetAll(CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.ViewInvoices, cancellationToken);

        var allInvoices = await _invoiceDatabase.GetAllAsync(cancellationToken);
        // All invoices are loaded and then sorted in memory, so the newest InvoiceDate comes
        // first.
        return allInvoices.OrderByDescending(a => a.InvoiceDate).ToArray();
    }

    [HttpGet("getLastInvoice")]
    public async Task<Invoice?> GetLastInvoice(CancellationToken cancellationToken)
    {
        // Unlike the other reads, a caller without ViewInvoices gets null here rather than the
        // failure that AssertAuthorizationAsync raises.
        if (!await _authorizer.IsAuthorizedAsync(Operation.ViewInvoices, cancellationToken))
        {
            return null;
        }

        var allInvoices = await _invoiceDatabase.GetAllAsync(cancellationToken);
        // "Last" means the highest Id, not the latest date: given Id 3 dated March and Id 5 dated
        // January, Id 5 is returned. An empty store gives null.
        return allInvoices.OrderByDescending(a => a.Id).FirstOrDefault();
    }

    [HttpGet("getCurrencies")]
    public async Task<Currency[]> GetCurrencies(CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.ViewInvoices, cancellationToken);
        return Currency.All;
    }

    [HttpGet("getTaxes")]
    public async Task<InvoiceTax[]> GetTaxes(CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.ViewInvoices, cancellationToken);

        return _globalAppSettings.GetSnapshot().GetInvoiceTaxes();
    }

    [HttpPost("saveTaxes")]
    public async Task SaveTaxes([FromBody] InvoiceTax[] taxes, CancellationToken cancellationToken)
    {
        // When ModifyNotAllowed is granted, the caller may not change data, so the request ends
        // without saving and without reporting an error.
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed))
        {
            return;
        }

        await _authorizer.AssertAuthorizationAsync(Operation.ViewInvoices, cancellationToken);
        // The updater is requested with CancellationToken.None, so getting it is not tied to the
        // request's cancellation. The using declaration disposes it when the method ends, after
        // CommitAsync.
        using var updater = _multitenancySettings.Enabled
            ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

        // Taxes sent without an Id get a new GUID string, while those that have one keep it, so
        // existing entries keep their identity across saves.
        var taxesWithIds = taxes
            .Select(a => a.Id != null
                ? a
                : new InvoiceTax(Guid.NewGuid().ToString(), a.Name, a.Rate))
            .ToArray();

        updater.SetInvoicingTaxes(taxesWithIds);
        await updater.CommitAsync();
    }

    [HttpGet("translationsFileWithoutInvoiceTranslations")]
    public async Task<object> GetTranslationsFile(CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.ViewInvoices, cancellationToken);
        // Invoice-specific translations are left out of this file, because they are edited
        // separately and stored through SaveTranslations.
        var translation = await _translationCache.GetTranslationAsync(includeInvoiceTranslations: false, cancellationToken)
            .ConfigureAwait(false);

        return translation.ForHttp.Content;
    }

    [HttpPost("saveInvoiceTranslations")]
    public async Task SaveTranslations([FromBody] InvoiceTranslations translations, CancellationToken cancellationToken)
    {
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed))
        {
            return;
        }

        await _authorizer.AssertAuthorizationAsync(Operation.ViewInvoices, cancellationToken);
        using var updater = _multitenancySettings.Enabled
            ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

        updater.SetInvoiceTranslations(translations);
        await updater.CommitAsync();

        // The cache is invalidated only after the commit, so the next GetTranslationAsync call
        // rebuilds from the newly stored invoice translations.
        _translationCache.Invalidate();
    }

    [HttpPost("clone")]
    public async Task<IActionResult> Clone(int id, string name, CancellationToken cancellationToken)
    {
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed))
        {
            return Ok("Anonymous user.Modify not allowed.");
        }

        await _authorizer.AssertAuthorizationAsync(Operation.ViewInvoices, cancellationToken);

        var cloned = await _invoiceDatabase.GetAsync(id);
        // Both a missing source invoice and a blank name give 400, not 404.
        if (cloned == null || string.IsNullOrWhiteSpace(name))
        {
            return BadRequest();
        }

        // The copy takes every field of the source except the invoice number, which becomes the
        // given name. Client and items are rebuilt as new objects, and CreateNew makes a separate
        // invoice instead of changing the source.
        var invoice = await _invoiceDatabase.SaveAsync(Invoice.CreateNew(
            cloned.Client == null ? null : new InvoiceClient(cloned.Client.Id, cloned.Client.Name, cloned.Client.Address),
            cloned.Currency, cloned.CurrencySignPositionRight, cloned.From,
            name, cloned.InvoiceDate, cloned.DueDate,
            cloned.Items?.Select(a => new InvoiceItem(a.Name, a.Quantity, a.Rate, a.Notes, a.Taxes)).ToArray(),
            cloned.Reference, cloned.Discount, cloned.Notes, cloned.Payments), cancellationToken);
        await _invoiceDatabase.SaveAsync(invoice);

        return Ok();
    }

    [HttpPost("save")]
    public async Task<int?> Save([FromBody] InvoiceModel viewModel, CancellationToken cancellationToken)
    {
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed))
        {
            return null;
        }

        await _authorizer.AssertAuthorizationAsync(Operation.ViewInvoices, cancellationToken);

        // A null Id means the model describes a new invoice, and the new Id is returned to the
        // caller.
        if (viewModel.Id == null)
        {
            var invoice = await _invoiceDatabase.SaveAsync(Invoice.CreateNew(
                viewModel.Client == null
                    ? null
                    : new InvoiceClient(viewModel.Client.Id, viewModel.Client.Name, viewModel.Client.Address),
                viewModel.Currency, viewModel.CurrencySignPositionRight, viewModel.From,
                viewModel.InvoiceNumber, viewModel.InvoiceDate, viewModel.DueDate,
                viewModel.Items?.Select(a => new InvoiceItem(a.Name, a.Quantity, a.Rate, a.Notes, a.Taxes)).ToArray(),
                viewModel.Reference, viewModel.Discount, viewModel.Notes, viewModel.Payments));
            return invoice.Id;
        }

        // An Id that matches no stored invoice ends the request with NotFoundException instead of
        // creating one.
        var invoiceDto = await _invoiceDatabase.GetAsync(viewModel.Id.Value)
            ?? throw new NotFoundException($"Invoice {viewModel.Id} does not exist.");
        // Every field is replaced from the model, so any field the client leaves null is stored as
        // null.
        var updatedInvoice = invoiceDto.Update(
            viewModel.Client == null
                ? null
                : new InvoiceClient(viewModel.Client.Id, viewModel.Client.Name, viewModel.Client.Address),
            viewModel.Currency, viewModel.CurrencySignPositionRight, viewModel.From,
            viewModel.InvoiceNumber, viewModel.InvoiceDate, viewModel.DueDate,
            viewModel.Items?.Select(a => new InvoiceItem(a.Name, a.Quantity, a.Rate, a.Notes, a.Taxes)).ToArray(),
            viewModel.Reference, viewModel.Discount, viewModel.Notes, viewModel.Payments);
        var savedInvoice = await _invoiceDatabase.SaveAsync(updatedInvoice);

        return savedInvoice.Id;
    }

    [HttpPost("delete")]
    public async Task Delete(int id, CancellationToken cancellationToken)
    {
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed))
        {
            return;
        }

        await _authorizer.AssertAuthorizationAsync(Operation.ViewInvoices, cancellationToken);

        // Only the ModifyNotAllowed and ViewInvoices checks run before deletion; the shown code
        // does not check that the id exists.
        await _invoiceDatabase.DeleteAsync(id);
    }
}
