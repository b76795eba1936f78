/*
 * Serves the admin setup API that builds the tracker client's deployment settings. The GET
 * endpoint returns the stored deployment content. The check endpoint tests a client username, and
 * sometimes a password, against the local user database or a Windows domain. The POST endpoint
 * builds new deployment content from form input, stores it in global settings unless the caller
 * has ModifyNotAllowed, and returns it as a downloadable JSON file. Each endpoint first asserts
 * CreateSetup, and the authentication type from a settings snapshot picks the branch.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup
{
    [Route("ui-api/setup")]
    public class SetupController : Controller
    {
        private readonly IAuthorizer _authorizer;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserDatabase _userDatabase;

        public SetupController(IAuthorizer authorizer, GlobalAppSettings globalAppSettings, IUserDatabase userDatabase)
        {
            _authorizer = authorizer;
            _globalAppSettings = globalAppSettings;
            _userDatabase = userDatabase;
        }

        [Authorize]
        [HttpGet("")]
        public async Task<object> Get(CancellationToken cancellationToken)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.CreateSetup, cancellationToken);

            var content = GlobalAppSettingsExtensions.GetDeploymentContent(_globalAppSettings.GetSnapshot());
            // Content can be null when nothing is stored, and the null-conditional call then skips
            // it and the endpoint returns null.
            content?.EnsureApplicable(true);

            return content;
        }

        [Authorize]
        [HttpGet("checkUser")]
        public async Task<object> CheckUser(
            string clientUsername, string clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.CreateSetup, cancellationToken);

            // Callers holding ModifyNotAllowed get Success without any username or password check.
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken))
            {
                return ClientValidStatus.Success;
            }

            try
            {
                if (string.IsNullOrEmpty(clientUsername))
                {
                    return ClientValidStatus.Invalid;
                }

                var globalAppSettings = _globalAppSettings.GetSnapshot();

                // The username is lowercased before the lookup, so "Alice" and "alice" query the
                // same key.
                if (globalAppSettings.AuthenticationType() == "ManicTime")
                {
                    var users = await _userDatabase.GetAsync(
                        UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()),
                        cancellationToken);

                    if (users.Length == 0)
                    {
                        return ClientValidStatus.Invalid;
                    }

                    // Success needs exactly one match with a null LockSecret; more than one such
                    // match makes SingleOrDefault throw, and the catch below turns that into
                    // Invalid.
                    var user = users.SingleOrDefault(a => a.LockSecret == null);

                    return user == null ? ClientValidStatus.Invalid : ClientValidStatus.Success;
                }

                var parts = clientUsername.Split('\\');

                if (parts.Length != 2)
                {
                    return ClientValidStatus.Invalid;
                }

                // Without a password update, the password already stored in the deployment content
                // is validated instead of the supplied one; it is null when no content or server
                // section exists.
                if (!updateClientPassword)
                {
                    var deploymentFile = globalAppSettings.GetDeploymentContent();
                    deploymentFile?.EnsureApplicable(false);

                    clientPassword = deploymentFile?.Server?.Password;
                }

                // The domain name picks the context, and a failure to reach it throws into the
                // catch below.
                using var principalContext = new PrincipalContext(ContextType.Domain, parts[0]);

                return principalContext.ValidateCredentials(parts[1], clientPassword)
                    ? ClientValidStatus.Success
                    : ClientValidStatus.InvalidCredentials;
            }
            catch (Exception e)
            {
                // Any failure is logged and reported as Invalid instead of reaching the caller.
                ApplicationLog.WriteError(e);

                return ClientValidStatus.Invalid;
            }
        }

        [Authorize]
        [HttpPost("")]
        public async Task<object> Post([FromForm]SetupPostViewModel model, CancellationToken cancellationToken)
        {
            // This call and the later database and commit calls use CancellationToken.None, so the
            // request's token does not cancel them.
            await _authorizer.AssertAuthorizationAsync(Operation.CreateSetup, CancellationToken.None);

            var dto = new DeploymentFileDto();

            // A data folder is written only when the option is "custom" and a folder is given.
            if (model.DataFolderOption == "custom" && !string.IsNullOrEmpty(model.DataFolder))
            {
                dto.Paths = new ClientSettingsPathsDto { DataDir = model.DataFolder };
            }

            // A missing or whitespace-only URL leaves the Server section out entirely.
            if (!string.IsNullOrEmpty(model.ServerUrl?.Trim()))
            {
                var server = new ClientSettingsServerDto { Url = model.ServerUrl.Trim() };

                var globalAppSettings = _globalAppSettings.GetSnapshot();

                if (globalAppSettings.AuthenticationType() != "ManicTime")
                {
                    if (!string.IsNullOrEmpty(model.ClientUsername?.Trim()))
                    {
                        server.Username = model.ClientUsername.Trim();

                        if (!string.IsNullOrEmpty(server.Username))
                        {
                            // This mirrors CheckUser: when the password is not being updated, the
                            // previously stored password is carried into the new content.
                            if (model.UpdateClientPassword)
                            {
                                server.Password = model.ClientPassword;
                            }
                            else
                            {
                                var oldDeploymentFile = globalAppSettings.GetDeploymentContent();
                                oldDeploymentFile?.EnsureApplicable(false);
                                server.Password = oldDeploymentFile?.Server?.Password;
                            }
                        }
                        else
                        {
                            server.Password = null;
                        }
                    }
                }
                else
                {
                    // Under ManicTime authentication no password is stored; the access token of
                    // the matching user with a null LockSecret is used instead, and it stays null
                    // when none matches.
                    if (!string.IsNullOrEmpty(model.ClientUsername?.Trim()))
                    {
                        server.Username = model.ClientUsername.Trim();

                        var users = await _userDatabase.GetAsync(
                            UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", model.ClientUsername.Trim().ToLower()),
                            CancellationToken.None);

                        var user = users.SingleOrDefault(a => a.LockSecret == null);

                        server.AccessToken = user?.Token;
                    }
                }

                dto.Server = server;
            }

            dto.EnsureApplicable();

            dto._override = "forbid";

            // Content is saved only for callers without ModifyNotAllowed, but the JSON is returned
            // either way.
            if (!await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken))
            {
                // The updater is disposed after the commit by the using block.
                using (var manager = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None))
                {
                    manager.SetDeploymentContent(dto);
                    await manager.CommitAsync(CancellationToken.None);
                }
            }

            Response.ContentType = MediaTypes.ApplicationJson;
            // This header makes the browser save the response as a settings file rather than
            // display it.
            Response.Headers.Add("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");

            // Properties are camelCased and null values are omitted, so an unset Paths or Password
            // does not appear in the file.
            return Json(dto, new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
        }
    }
}
