/*
 * Provides endpoints under ui-api/mailingSettings to read and change the SMTP account used for
 * outgoing mail, list the predefined SMTP providers, and send test and demo messages. The account
 * endpoints carry the IsNotCloud policy and require EditSettings. Changes always go through a
 * global-scope updater and take effect only on CommitAsync. When a predefined provider is chosen,
 * its port, host, SSL and auth values replace the posted ones before storage. The password is
 * encrypted with Crypter and is rewritten only when the client marks it as changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings
{
    [Route("ui-api/mailingSettings")]
    public class MailingSettingsController : Controller
    {
        private readonly PredefinedSmtpProviderDic _predefinedSmtpProviderDic;
        private readonly RequestStore _requestStore;
        private readonly Mailer _mailer;
        private readonly IAuthorizer _authorizer;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly TranslationCache _translationCache;

        public MailingSettingsController(
            PredefinedSmtpProviderDic predefinedSmtpProviderDic,
            RequestStore requestStore,
            Mailer mailer,
            IAuthorizer authorizer,
            GlobalAppSettings globalAppSettings,
            TranslationCache translationCache)
        {
            _predefinedSmtpProviderDic = predefinedSmtpProviderDic;
            _requestStore = requestStore;
            _mailer = mailer;
            _authorizer = authorizer;
            _globalAppSettings = globalAppSettings;
            _translationCache = translationCache;
        }

        [Authorize(Policy = "IsNotCloud")]
        [HttpGet]
        [Route("getPredefinedSmtpProviders")]
        public async Task<object> GetPredefinedSmtpProviders(CancellationToken cancellationToken)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.EditSettings, cancellationToken);
            // Returns the whole provider list; the same list is used at save time to validate the
            // posted provider Id.
            return _predefinedSmtpProviderDic.GetAll();
        }

        [Authorize(Policy = "IsNotCloud")]
        [HttpGet]
        [Route("getMailingSettings")]
        public async Task<EmailSettings> GetMailingSettings(CancellationToken cancellationToken)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.EditSettings, cancellationToken);

            var settings = _globalAppSettings.GetSnapshot();
            var emailSettingsSource = new EmailSettings(settings);

            // In demo mode, anyone other than the demo admin sees the placeholder "MailUser"
            // instead of the stored username. The stored value is not changed.
            if (settings.DemoEnabled() && _requestStore.IsDemoAdmin is false)
            {
                emailSettingsSource.Username = "MailUser";
            }

            return emailSettingsSource;
        }

        [Authorize(Policy = "IsNotCloud")]
        [HttpPost]
        [Route("removeEmailAccount")]
        public async Task RemoveEmailAccount()
        {
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed)) return;

            await _authorizer.AssertAuthorizationAsync(Operation.EditSettings);

            // Unlike the email report endpoints, this always uses the global scope, whatever the
            // multitenancy setting.
            using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

            updater.DeleteEmailSettings();

            await updater.CommitAsync(CancellationToken.None);
        }

        [Authorize(Policy = "IsNotCloud")]
        [HttpPost]
        [Route("postMailingSettings")]
        public async Task PostMailingSettings(string fromMail, string fromMailAddress, int predefinedSmtpProviderId, int? port, string hostName, bool sslEnabled, bool authEnabled, string username, string password, bool passwordChanged)
        {
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed)) return;

            await _authorizer.AssertAuthorizationAsync(Operation.EditSettings);

            var predefinedSmtpProviders = _predefinedSmtpProviderDic.GetAll();

            // Validation runs on the posted values, before a predefined provider's settings
            // replace them. So the auth checks use the authEnabled value the client sent.
            if (!ValidateMailingParams(predefinedSmtpProviderId, predefinedSmtpProviders, port, hostName, authEnabled, username, password, passwordChanged, sslEnabled))
                throw new Exception("Mailing settings validation failed.");

            // Get is reached only for an Id that validation found in the provider list.
            if (predefinedSmtpProviderId != PredefinedSmtpProviderDic.Custom)
            {
                var provider = _predefinedSmtpProviderDic.Get(predefinedSmtpProviderId);
                port = provider.Port;
                hostName = provider.HostName;
                sslEnabled = provider.SslEnabled;
                authEnabled = provider.AuthEnabled;
            }

            using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

            // A blank display name, or one equal to "ManicTime Report", removes the stored key
            // instead of saving that text.
            if (string.IsNullOrWhiteSpace(fromMail) || fromMail == "ManicTime Report")
                updater.Delete("email.fromDisplayName");
            else
                updater.SetEmailFromDisplayName(fromMail);

            // Blank strings are stored as null rather than as empty text; the host name and
            // username below are handled the same way.
            updater.SetEmailFromAddress(string.IsNullOrWhiteSpace(fromMailAddress) ? null : fromMailAddress);

            // A provider Id of 0 is stored as null.
            updater.SetEmailSmtpProviderId(predefinedSmtpProviderId == default ? null : predefinedSmtpProviderId);
            updater.SetEmailPort(port);
            // A whitespace-only host name passes validation, which checks only IsNullOrEmpty, but
            // ends up stored as null here.
            updater.SetEmailHostName(string.IsNullOrWhiteSpace(hostName) ? null : hostName);
            updater.SetEmailAuthEnabled(authEnabled);
            updater.SetEmailSslEnabled(sslEnabled);
            updater.SetEmailUsername(string.IsNullOrWhiteSpace(username) ? null : username);

            // When passwordChanged is false, the stored password is kept. When it is true, the new
            // value is encrypted, or cleared if null.
            if (passwordChanged)
                updater.SetEmailPassword(password == null ? null : Crypter.Encrypt(password));

            await updater.CommitAsync(CancellationToken.None);
        }

        [Authorize]
        [HttpPost]
        [Route("sendTestMail")]
        public async Task SendTestMail(string recipients)
        {
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed)) return;

            await _authorizer.AssertAuthorizationAsync(Operation.EditSettings);

            await _mailer.SendTestMailAsync(recipients, CancellationToken.None);
        }

        [Authorize]
        [HttpPost]
        [Route("sendDemoMail")]
        public async Task SendDemoMail(string email, CancellationToken cancellationToken)
        {
            // No authorizer check is made here. The endpoint does nothing unless demo mode is on
            // and email settings exist.
            var settings = _globalAppSettings.GetSnapshot();

            if (!settings.DemoEnabled())
                return;

            var mailSettings = settings.GetEmail();

            if (mailSettings == null)
                return;

            var translation = await _translationCache.GetTranslationAsync(false, cancellationToken);
            // Sends a monthly report with no team, to the single given address, using the
            // translated subject for everyone.
            await _mailer.SendMailAsync(DateTime.Now, email, null, false, translation.Mapper.GetValueOrDefault("emailMessage.everyoneSubjectTemplate"), CancellationToken.None, MailReportType.Monthly);
        }

        /// <summary>
        /// Rejects a provider Id that is not in the list. For Custom, it requires a port, rejects
        /// SSL on port 465 (SSL on 587 passes), and requires a host. With auth enabled, it requires
        /// a username, and requires a non-empty password only when the password is being changed.
        /// </summary>
        private bool ValidateMailingParams(int predefinedSmtpProviderId, List<PredefinedSmtpProvider> providers,
            int? port, string hostName, bool authEnabled,
            string username, string password, bool passwordChanged, bool sslEnabled)
        {
            if (providers.All(t => t.Id != predefinedSmtpProviderId))
            {
                return false;
            }

            if (predefinedSmtpProviderId == PredefinedSmtpProviderDic.Custom)
            {
                if (port == null || (sslEnabled && port == 465))
                {
                    return false;
                }

                if (string.IsNullOrEmpty(hostName))
                {
                    return false;
                }
            }

            if (authEnabled)
            {
                if (string.IsNullOrEmpty(username))
                {
                    return false;
                }

                if (passwordChanged && string.IsNullOrEmpty(password))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
