/*
 * Wraps a Jira HTTP client to list projects, list issue statuses, count issues and load issues by
 * key. Counting and loading by key both build a JQL string with a private builder, then pass it to
 * the client. The builder joins escaped clauses with "and" and always appends a newest-first
 * ordering. Listing projects makes one permission request per project, one after another, so its
 * time grows with the number of projects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin
{
    public class JiraDataProvider
    {
        private readonly JiraHttpClient _httpClient;

        public JiraDataProvider(JiraHttpClient httpClient) {
            _httpClient = httpClient;
        }

        public async Task<List<Project>> GetJiraProjectsAsync(string accessToken, string cloudId)
        {
            var allProjects = await _httpClient.GetAllProjectsAsync(accessToken, cloudId).ConfigureAwait(false);

            // Each project's CanBrowse is set in place on the list the client returned, and the
            // requests run one at a time.
            foreach (var project in allProjects) {
                var isProjectBrowsable = await IsProjectBrowsable(accessToken, cloudId, project.Key).ConfigureAwait(false);
                project.CanBrowse = isProjectBrowsable;
            }

            return allProjects;
        }

        private async Task<bool> IsProjectBrowsable(string accessToken, string cloudId, string projectKey)
        {
            // A failed permission call is logged and counts as not browsable, so one failing
            // project does not stop the whole listing.
            try {
                var permissions = await _httpClient.GetMyPermissionsForProjectAsync(projectKey, "BROWSE_PROJECTS", accessToken, cloudId).ConfigureAwait(false);
                // A response without a BROWSE_PROJECTS entry counts as no permission.
                return permissions.ContainsKey("BROWSE_PROJECTS") && permissions["BROWSE_PROJECTS"].HavePermission == true;
            }
            catch (Exception ex) {
                ApplicationLog.WriteError(ex);
                return false;
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped; the other order would double the
        /// backslash added before each quote. For example, a'b becomes a\'b and a\b becomes a\\b.
        /// Null passes through as null.
        /// </summary>
        private static string EscapeJqlValue(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private string JiraQueryBuilder(JiraProjectDto[] checkedProjects, JiraIssueStatusesDto[] checkedIssueStatuses, IssuesAssignedOptions issuesAssignedOption, string[] keys, bool checkCanLogWork, string username)
        {
            var queryClauses = new List<string>();
            if (checkedProjects != null && checkedProjects.Any()) {
                var projectsQueryPart = "project in (" + checkedProjects.Select(project => "'" + EscapeJqlValue(project.Key) + "'").Aggregate((current, next) => current + ", " + next) + ")";
                queryClauses.Add(projectsQueryPart);
            }

            if (checkedIssueStatuses != null && checkedIssueStatuses.Any()) {
                var statusesQueryPart = "status in (" + checkedIssueStatuses.Select(status => status.Id).Aggregate((current, next) => current + ", " + next) + ")";
                queryClauses.Add(statusesQueryPart);
            }

            if (issuesAssignedOption == IssuesAssignedOptions.Assigned) {
                var assigneeQueryPart = "assignee = '" + EscapeJqlValue(username) + "'";
                queryClauses.Add(assigneeQueryPart);
            }

            // Keys are lowercased and deduplicated, so ABC-1 and abc-1 produce a single entry in
            // the issue clause.
            var issuesList = keys?.Select(key => key.ToLowerInvariant()).Distinct().ToList() ?? new List<string>();

            if (issuesList.Any()) {
                var issueQueryPart = "issue in (" + issuesList.Select(key => "'" + EscapeJqlValue(key) + "'").Aggregate((current, next) => current + ", " + next) + ")";
                queryClauses.Add(issueQueryPart);
            }

            if (checkCanLogWork) {
                queryClauses.Add("project in (projectsWhereUserHasPermission('Work on issues'))");
            }

            // With no clauses the result is only the ordering with a leading space. One project P
            // plus the Assigned option for user u gives "project in ('P') and assignee = 'u' ORDER
            // BY createdDate DESC".
            var queryString = queryClauses.Any() ? queryClauses.Aggregate((current, next) => current + " and " + next) : string.Empty;

            return queryString + " ORDER BY createdDate DESC";
        }

        public async Task<List<IssueStatus>> GetJiraIssueStatusesAsync(string accessToken, string cloudId) {
            return await _httpClient.GetAllIssueStatusesAsync(accessToken, cloudId).ConfigureAwait(false);
        }

        public async Task<int> GetIssuesCountAsync(JiraProjectDto[] checkedProjects, JiraIssueStatusesDto[] checkedIssueStatuses, IssuesAssignedOptions issuesAssignedOption, string username, string accessToken, string cloudId)
        {
            // Returns zero without a request when either list is empty. A null status array counts
            // as empty, but checkedProjects must not be null.
            if (!checkedProjects.Any() || !(checkedIssueStatuses?.Any() ?? false)) {
                return await Task.FromResult(0);
            }

            var jqlQuery = JiraQueryBuilder(checkedProjects, checkedIssueStatuses, issuesAssignedOption, null, false, username);

            return await _httpClient.GetIssuesCountAsync(jqlQuery, accessToken, cloudId).ConfigureAwait(false);
        }

        public async Task<List<Issue>> LoadIssuesByKeysAsync(int instanceId, string[] keys, IssuesAssignedOptions issuesAssignedOption, bool checkCanLogWork, string username, string accessToken, string cloudId)
        {
            // keys must not be null, and an empty array returns a new empty list without a
            // request.
            if (!keys.Any()) {
                return new List<Issue>();
            }

            // No project or status filter is applied here; only the keys, the assignee option and
            // the optional work permission narrow the result.
            var jqlQuery = JiraQueryBuilder(null, null, issuesAssignedOption, keys, checkCanLogWork, username);

            var issues = await _httpClient.GetIssuesAsync(jqlQuery, accessToken, cloudId).ConfigureAwait(false);
            // Requested keys that Jira did not return, compared case-insensitively, are appended
            // as issues that carry only their key. Except also collapses repeated keys to a single
            // placeholder.
            issues.AddRange(keys.Except(issues.Select(issue => issue.Key), StringComparer.OrdinalIgnoreCase).Select(key => new Issue {Key = key.ToString()}));

            return issues;
        }
    }
}
