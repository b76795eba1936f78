/*
 * An ASP.NET Core controller under ui-api/jira that connects the server to Jira and manages its
 * settings. The OAuth callback turns an authorization code into credentials through
 * JiraAuthentication, then redirects to the settings page or an error page. The settings read
 * first ensures authentication, then merges projects and issue statuses fetched with the stored
 * credentials into the saved settings, and returns them as a form of radio and multi-select
 * fields. Saving and disconnecting both write through an updater from GlobalAppSettings and then
 * commit it.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models;
    using Oblatix.ManicTime.Server.Host;
    using Oblatix.ManicTime.Server.Plugins.Connections.Forms;
    using Oblatix.ManicTime.Shared;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Every action, including the OAuth callback, requires an authenticated user.
    /// </summary>
    [Authorize]
    [Route("ui-api/jira")]
    public class JiraController : Controller
    {
        private readonly JiraAuthentication _authentication;
        private readonly JiraDataProvider _jiraDataProvider;
        private readonly ILogger<JiraController> _logger;
        /// <summary>
        /// Holds both the saved Jira settings and the Jira credentials: reads go through a snapshot
        /// and writes go through an updater.
        /// </summary>
        private readonly Oblatix.ManicTime.Shared.AppSettings.GlobalAppSettings _globalAppSettings;
        private readonly RequestStore _requestStore;

        public JiraController(Oblatix.ManicTime.Shared.AppSettings.GlobalAppSettings globalAppSettings, JiraAuthentication authentication, RequestStore requestStore, JiraDataProvider jiraDataProvider, ILogger<JiraController> logger)
        {
            _globalAppSettings = globalAppSettings;
            _authentication = authentication;
            _requestStore = requestStore;
            _jiraDataProvider = jiraDataProvider;
            _logger = logger;
        }

        /// <summary>
        /// Both a false result from the code exchange and any exception lead to the same error
        /// page; the exception is only logged.
        /// </summary>
        [HttpGet, Route("callback")]
        public async Task<object> GetAuthCallback(string code, CancellationToken cancellationToken)
        {
            try
            {
                bool success = await _authentication.GetCredentialsFromCodeAsync(code).ConfigureAwait(false);

                if (success)
                {
                    return new RedirectResult("~/private/administration/myPlugins/jira/settings");
                }

                return Redirect("~/private/administration/myPlugins/error/Jira");
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message);
                return Redirect("~/private/administration/myPlugins/error/Jira");
            }
        }

        /// <summary>
        /// Returns the form, not the raw settings, and calls Jira on each request through
        /// GetSettingsFromAllSources.
        /// </summary>
        [HttpGet, Route("settings")]
        public async Task<ConnectionForm> GetProjects()
        {
            JiraSettingsDto settings = await GetSettingsFromAllSources().ConfigureAwait(false);

            return CreateFormFromSettings(settings);
        }

        /// <summary>
        /// Returns the stored value unchanged, which can be null when nothing has been saved yet.
        /// </summary>
        [HttpGet, Route("savedjirasettings")]
        public JiraSettingsDto GetSavedSettingsData()
        {
            return _globalAppSettings.GetSnapshot().GetJiraSettings();
        }

        [HttpPost, Route("settings")]
        public async Task SaveSettingsData([FromBody] JiraSettingsDto settings, CancellationToken cancellationToken)
        {
         
            // The using declaration disposes the updater when the method returns, after
            // CommitAsync has persisted the new settings.
            using var updater = await _globalAppSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);
            updater.SetJiraSettings(settings);
            await updater.CommitAsync();

        }
   
        [HttpPost, Route("disconnect")]
        public async Task DeleteData(CancellationToken cancellationToken)
        {
            using var updater = await _globalAppSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);
            updater.DeleteJira();
            await updater.CommitAsync();
        }

        /// <summary>
        /// Each multi-select names its radio field ("ShowProjects", "ShowIssues") as its third
        /// argument. Its options pair display names with ids, and its selected values are the ids
        /// whose IsSelected flag is set.
        /// </summary>
        private ConnectionForm CreateFormFromSettings(JiraSettingsDto settings)
        {
            const string formTitle = "Settings";

            var fields = new ConnectionField[]
            {
                new ConnectionRadio("ShowProjects", "Show projects", null, null, new[] { new ConnectionOption("All", true), new ConnectionOption("Custom", false) }, true, null),

                new ConnectionMultiSelect(
                    "ProjectList",
                    "Project list",
                    "ShowProjects",
                    false,
                    settings.Projects.Select(u => new ConnectionOption(u.ProjectName, u.Id)).ToArray(),
                    settings.Projects.Where(x => x.IsSelected).Select(project => project.Id).ToArray(),
                    null),

                new ConnectionRadio("ShowIssues", "Show issues", null, null, new[] { new ConnectionOption("All", true), new ConnectionOption("Custom", false) }, true, null),

                new ConnectionMultiSelect(
                   "IssueList",
                   "Issue list",
                   "ShowIssues",
                   false,
                   settings.IssueStatuses.Select(status => new ConnectionOption(status.StatusName, status.Id)).ToArray(),
                   settings.IssueStatuses.Where(status => status.IsSelected).Select(status => status.Id).ToArray(),
                   null)
        };

            return new ConnectionForm(formTitle, null, fields);
        }

        /// <summary>
        /// Saved entries keep their IsSelected flags, and Jira items are appended only when their
        /// Id is not already stored. For example, saved projects A (selected) and B merged with
        /// Jira's B and C give A, B, C, with only A selected. A stays even if Jira no longer
        /// returns it.
        /// </summary>
        private async Task<JiraSettingsDto> GetSettingsFromAllSources()
        {
            // Ensure we have the token.
            await _authentication.EnsureAuthenticatedAsync().ConfigureAwait(false);
            var snapshot = _globalAppSettings.GetSnapshot();

            // Get settings
            JiraSettingsDto settings = snapshot.GetJiraSettings() ?? new JiraSettingsDto();

            // The credentials are dereferenced without a null check, so this step relies on
            // EnsureAuthenticatedAsync having left them stored.
            JiraCredentials credentials = snapshot.GetJiraCredentials();


            List<Project> projects = await _jiraDataProvider.GetJiraProjectsAsync(credentials.AccessToken, credentials.CloudId).ConfigureAwait(false);

            var projectsDto = projects.Select(a => new JiraProjectDto() { Id = a.Id, Key = a.Key, ProjectName = a.Name }).ToArray();

            List<IssueStatus> issues = await _jiraDataProvider.GetJiraIssueStatusesAsync(credentials.AccessToken, credentials.CloudId).ConfigureAwait(false);

            // This sequence is deferred and is only enumerated by whichever branch below consumes
            // it.
            var issuesDto = issues.Select(a => new JiraIssueStatusesDto() { Id = a.Id, StatusName = a.Name });

            if (settings.IssueStatuses != null)
            {
                // Matching is by Id alone, so a stored status keeps its old name even if Jira
                // renames it.
                settings.IssueStatuses.AddRange(issuesDto.Where(a => !settings.IssueStatuses.Any(c => c.Id == a.Id)));
            }
            else
            {
                settings.IssueStatuses = issuesDto.ToList();
            }

            if (settings.Projects != null)
            {
                settings.Projects.AddRange(projectsDto.Where(a => !settings.Projects.Any(c => c.Id == a.Id)));
            }
            else
            {
                settings.Projects = projectsDto.ToList();
            }

            return settings;
        }
    }
}
