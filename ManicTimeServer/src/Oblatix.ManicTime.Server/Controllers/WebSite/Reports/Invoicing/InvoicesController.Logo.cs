/*
 * Manages the single invoice logo kept in app settings: uploading, removing, serving and checking
 * whether it exists. Writes use the same ModifyNotAllowed and ViewInvoices gate and the same
 * multitenancy-based updater choice as the other settings writes, while reads use a settings
 * snapshot.
 */
using Oblatix.ManicTime.Server.Security;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Invoicing.Invoices;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Invoicing;

partial class InvoicesController
{
    [HttpPost("saveLogo")]
    public async Task<IActionResult> PostLogo(IFormFile file, CancellationToken cancellationToken)
    {
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed))
        {
            return Ok("Anonymous user.Modify not allowed.");
        }

        await _authorizer.AssertAuthorizationAsync(Operation.ViewInvoices, cancellationToken);

        // An empty upload is ignored but still answers Ok, and any existing logo stays in place.
        if (file.Length > 0)
        {
            using (var stream = new MemoryStream())
            {
                // The whole file is buffered in memory and stored as bytes together with its file
                // name, which GetLogo later uses to choose the content type.
                await file.CopyToAsync(stream);
                var fileInBytes = stream.ToArray();

                var updater = _multitenancySettings.Enabled
                    ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                    : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                using (updater)
                {
                    updater.SetInvoicingLogo(new InvoiceLogo(file.FileName, fileInBytes));
                    await updater.CommitAsync();
                }
            }
        }

        return Ok();
    }

    [HttpPost("deleteLogo")]
    public async Task<IActionResult> DeleteLogo(CancellationToken cancellationToken)
    {
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed))
        {
            return Ok("Anonymous user.Modify not allowed.");
        }

        await _authorizer.AssertAuthorizationAsync(Operation.ViewInvoices, cancellationToken);

        var updater = _multitenancySettings.Enabled
            ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        using (updater)
        {
            // Storing null clears the logo, after which GetLogo answers 404 and LogoExists answers
            // false.
            updater.SetInvoicingLogo(null);
            await updater.CommitAsync();
        }

        return Ok();
    }

    [HttpGet("getLogo")]
    public async Task<IActionResult> GetLogo(CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.ViewInvoices, cancellationToken);

        var snapshot = _globalAppSettings.GetSnapshot();
        var logo = snapshot.GetInvoicingLogo();
        if (logo == null)
        {
            return NotFound();
        }

        // The content type comes from the extension without its dot: "logo.png" gives ".png", then
        // "png", then "image/png". A name without an extension gives "image/".
        var extension = Path.GetExtension(logo.Filename);
        if (!string.IsNullOrEmpty(extension))
        {
            extension = extension.Remove(0, 1);
        }

        return File(logo.FileContents, $"image/{extension}");
    }


    [HttpGet("logoExists")]
    public async Task<IActionResult> LogoExists(CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.ViewInvoices, cancellationToken);

        var snapshot = _globalAppSettings.GetSnapshot();
        var logo = snapshot.GetInvoicingLogo();

        // The body is a JSON boolean.
        return Ok(logo != null);
    }
}
