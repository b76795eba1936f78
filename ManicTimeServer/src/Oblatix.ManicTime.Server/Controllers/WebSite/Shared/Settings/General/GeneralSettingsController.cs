/*
 * Web UI endpoints for general settings, the translation and saving the theme. Both GET endpoints
 * use ETags: the response carries the current tag, and a request whose If-None-Match equals it
 * gets 304 with no body. The settings tag is a hash of the settings serialised to JSON, so a
 * change in any serialised value changes the tag; the translation tag comes ready-made with the
 * cached translation.
 */
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Settings.General
{
    /// <summary>
    /// There is no class-level Authorize: Get and Save require an authenticated user, while
    /// GetTranslation does not.
    /// </summary>
    [Route("ui-api/generalSettings")]
    public class GeneralSettingsController : Controller
    {
        private readonly IAuthorizer _authorizer;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly RequestStore _requestStore;
        
        private readonly TranslationCache _translationCache;
        private readonly GeneralSettingsControllerService _generalSettingsControllerService;

        public GeneralSettingsController(IAuthorizer authorizer, GlobalAppSettings globalAppSettings, RequestStore requestStore, 
            TranslationCache translationCache, GeneralSettingsControllerService generalSettingsControllerService)
        {
            _authorizer = authorizer;
            _globalAppSettings = globalAppSettings;
            _requestStore = requestStore;
            _translationCache = translationCache;
            _generalSettingsControllerService = generalSettingsControllerService;
        }
        
        [Authorize]
        [HttpGet]
        [Route("")]
        public async Task<IActionResult> Get(CancellationToken cancellationToken)
        {
            var generalSettings = await _generalSettingsControllerService.CreateGeneralSettingsAsync(_requestStore.User, cancellationToken);
            // The hash is wrapped in double quotes to form a quoted ETag value; If-None-Match must
            // equal this exact string, so a weak W/ tag or several listed tags will not match and
            // the full settings are returned.
            var generalSettingsETag = $"\"{generalSettings.ToJson().GetHashAsBase64String()}\"";

            // The header is added before the comparison so a 304 response carries the ETag too.
            Response.Headers.Add(HeaderNames.ETag, generalSettingsETag);
            if (generalSettingsETag == Request.Headers[HeaderNames.IfNoneMatch])
            {
                return new StatusCodeResult(StatusCodes.Status304NotModified);
            }

            return new ObjectResult(generalSettings);
        }
        
        [HttpGet]
        [Route("getTranslation")]
        public async Task<object> GetTranslation(CancellationToken cancellationToken)
        {
            // The ETag is read from the cached translation rather than computed for each request.
            var translationForHttp = (await _translationCache.GetTranslationAsync(true, cancellationToken)).ForHttp;

            var requestedETag = HttpContext.Request.Headers[HeaderNames.IfNoneMatch];
            HttpContext.Response.Headers.Add(HeaderNames.ETag, translationForHttp.ETag);
            if (requestedETag == translationForHttp.ETag)
            {
                return new StatusCodeResult(StatusCodes.Status304NotModified);
            }

            return translationForHttp.Content;
        }
        
        [Authorize]
        [HttpPost]
        [Route("saveTheme")]
        public async Task Save(bool darkTheme)
        {
            // The theme is written to the global app settings, which GeneralSettings also reads,
            // so it is not stored per user. CancellationToken.None means the update and commit do
            // not observe request cancellation; the updater is disposed when the method ends.
            using var updater = await _globalAppSettings.GetUpdaterAsync(CancellationToken.None);
            updater.SetTheme(darkTheme ? Themes.Dark : Themes.Default);
            await updater.CommitAsync(CancellationToken.None);
        }
    }
}
