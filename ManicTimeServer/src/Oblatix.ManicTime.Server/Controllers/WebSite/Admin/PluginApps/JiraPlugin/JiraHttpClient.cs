/*
 * Calls Jira Cloud's REST API for one site. Each public method builds a relative path and query,
 * then passes it to GetAsync with the caller's access token and cloud id. GetAsync reads the base
 * address from the global app settings afresh on every call and sends a GET with a bearer token.
 * It throws on a non-success status and otherwise deserializes the JSON body with Newtonsoft into
 * the method's answer type. Only GetIssuesAsync makes more than one request, paging until the
 * search runs out.
 */
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin;

/// <summary>
/// Jira Cloud's REST API (v3) of a Jira site, reached with an OAuth access token at
/// <c>{jiraPlugin.apiUrl}/ex/jira/{cloudId}/rest/api/3/</c>: project, mypermissions, status and search.
/// </summary>
public class JiraHttpClient
{
	private const string ApiUrlKey = "jiraPlugin.apiUrl";
	/// <summary>
	/// Issues asked for per search page; with a Total of 250, GetIssuesAsync asks with startAt 0,
	/// 100 and 200.
	/// </summary>
	private const int SearchPageSize = 100;

	private readonly IHttpClientFactory _httpClientFactory;
	private readonly GlobalAppSettings _globalAppSettings;

	public JiraHttpClient(IHttpClientFactory httpClientFactory, GlobalAppSettings globalAppSettings)
	{
		_httpClientFactory = httpClientFactory;
		_globalAppSettings = globalAppSettings;
	}

	public async Task<List<Project>> GetAllProjectsAsync(string accessToken, string cloudId)
	{
		using (Profiler.Task("JiraHttpClient.GetAllProjectsAsync"))
		{
			return await GetAsync<List<Project>>("project", accessToken, cloudId).ConfigureAwait(false);
		}
	}

	/// <summary>The caller's permissions in the project, of those named (comma separated), by permission key.</summary>
	public async Task<Dictionary<string, JiraPermission>> GetMyPermissionsForProjectAsync(string projectKey, string permissions, string accessToken, string cloudId)
	{
		using (Profiler.Task("JiraHttpClient.GetMyPermissionsForProjectAsync"))
		{
			var answer = await GetAsync<PermissionsAnswer>(
				$"mypermissions?projectKey={Uri.EscapeDataString(projectKey)}&permissions={Uri.EscapeDataString(permissions)}",
				accessToken, cloudId).ConfigureAwait(false);
			// A missing permissions object in the answer yields an empty dictionary, so callers
			// need not check for null.
			return answer.Permissions ?? new Dictionary<string, JiraPermission>();
		}
	}

	public async Task<List<IssueStatus>> GetAllIssueStatusesAsync(string accessToken, string cloudId)
	{
		using (Profiler.Task("JiraHttpClient.GetAllIssueStatusesAsync"))
		{
			return await GetAsync<List<IssueStatus>>("status", accessToken, cloudId).ConfigureAwait(false);
		}
	}

	/// <summary>How many issues the JQL query finds.</summary>
	public async Task<int> GetIssuesCountAsync(string jql, string accessToken, string cloudId)
	{
		using (Profiler.Task("JiraHttpClient.GetIssuesCountAsync"))
		{
			// Asks for zero issues, so only Total is read from the answer.
			var answer = await GetAsync<SearchAnswer>($"search?jql={Uri.EscapeDataString(jql)}&maxResults=0", accessToken, cloudId).ConfigureAwait(false);
			return answer.Total;
		}
	}

	/// <summary>The issues the JQL query finds (key and summary), page after page.</summary>
	public async Task<List<Issue>> GetIssuesAsync(string jql, string accessToken, string cloudId)
	{
		using (Profiler.Task("JiraHttpClient.GetIssuesAsync"))
		{
			var issues = new List<Issue>();
			while (true)
			{
				// startAt is the number of issues gathered so far, so each page starts where the
				// previous one ended.
				var answer = await GetAsync<SearchAnswer>(
					$"search?jql={Uri.EscapeDataString(jql)}&fields=summary&startAt={issues.Count}&maxResults={SearchPageSize}",
					accessToken, cloudId).ConfigureAwait(false);
				var page = answer.Issues ?? Array.Empty<SearchIssue>();
				issues.AddRange(page.Select(a => new Issue { Key = a.Key, Summary = a.Fields?.Summary }));
				// Stops on an empty page as well as on reaching Total, so the loop ends even if
				// the pages return fewer issues than Total. With 250 issues the pages hold 100,
				// 100 and 50, and then 250 >= 250 returns.
				if (page.Length == 0 || issues.Count >= answer.Total)
				{
					return issues;
				}
			}
		}
	}

	private async Task<T> GetAsync<T>(string path, string accessToken, string cloudId)
	{
		// A trailing slash is cut so the joined path below gets no doubled slash; a null or empty
		// setting throws before any request is made.
		var apiUrl = _globalAppSettings.GetSnapshot().Get<string?>(ApiUrlKey)?.TrimEnd('/');
		if (string.IsNullOrEmpty(apiUrl))
		{
			throw new InvalidOperationException($"No Jira address is set ({ApiUrlKey}).");
		}

		using var client = _httpClientFactory.CreateClient();
		// cloudId is escaped as a single path segment, while path arrives with its query values
		// already escaped by the caller.
		using var request = new HttpRequestMessage(HttpMethod.Get, $"{apiUrl}/ex/jira/{Uri.EscapeDataString(cloudId)}/rest/api/3/{path}");
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
		request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
		using var response = await client.SendAsync(request).ConfigureAwait(false);
		// Any non-2xx status throws HttpRequestException here, so no body of a failed call is ever
		// deserialized.
		response.EnsureSuccessStatusCode();
		return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false))!;
	}

	private class PermissionsAnswer
	{
		public Dictionary<string, JiraPermission>? Permissions { get; set; }
	}

	private class SearchAnswer
	{
		/// <summary>
		/// The total number of matches in the search; 0 when the JSON has no total.
		/// </summary>
		public int Total { get; set; }

		public SearchIssue[]? Issues { get; set; }
	}

	private class SearchIssue
	{
		public string Key { get; set; } = "";

		public SearchIssueFields? Fields { get; set; }
	}

	private class SearchIssueFields
	{
		public string? Summary { get; set; }
	}
}
