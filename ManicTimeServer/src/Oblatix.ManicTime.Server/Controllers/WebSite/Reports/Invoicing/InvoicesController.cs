/*
 * Controller shell for the invoice endpoints under ui-api/invoices, which requires an
 * authenticated user through [Authorize]. It receives the invoice store, authorizer, app settings,
 * translation cache and multitenancy settings through its constructor, and every partial file's
 * endpoints share these fields.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Invoicing.Invoices;
using Oblatix.ManicTime.Shared.Multitenancy;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Invoicing;

[Route("ui-api/invoices")]
[Authorize]
public partial class InvoicesController : Controller
{
    private readonly InvoiceDatabase _invoiceDatabase;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly TranslationCache _translationCache;
    private readonly IAuthorizer _authorizer;
    private readonly IMultitenancySettings _multitenancySettings;

    /// <summary>
    /// The services are stored as given; the constructor does not check them for null.
    /// </summary>
    public InvoicesController(InvoiceDatabase invoiceDatabase, IAuthorizer authorizer,
        GlobalAppSettings globalAppSettings, TranslationCache translationCache, IMultitenancySettings multitenancySettings)
    {
        _invoiceDatabase = invoiceDatabase;
        _globalAppSettings = globalAppSettings;
        _translationCache = translationCache;
        _multitenancySettings = multitenancySettings;
        _authorizer = authorizer;
    }
}
