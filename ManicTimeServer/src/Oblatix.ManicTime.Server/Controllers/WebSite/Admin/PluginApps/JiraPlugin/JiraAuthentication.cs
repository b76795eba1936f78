/*
 * Connects the server to Jira Cloud and keeps its token usable. After the callback,
 * GetCredentialsFromCodeAsync trades the code for tokens, asks which sites they open, takes the
 * first site's id as cloud id and saves all of it. Before Jira is called, EnsureAuthenticatedAsync
 * returns at once while the token has over a minute left, else renews it with the refresh token
 * and saves again under the same cloud id. Addresses, client id and secret, and the saved
 * credentials all come from the global app settings; each step reads a fresh snapshot.
 */
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin;

/// <summary>
/// Jira Cloud OAuth 2.0 (authorization code) for the Jira plug-in, with the app registered at Atlassian under the settings
/// "jiraPlugin.clientId" and "jiraPlugin.clientSecret" and the callback ui-api/jira/callback of this server:
/// <c>POST {jiraPlugin.authUrl}/oauth/token</c> swaps the code (or the refresh token) for tokens,
/// <c>GET {jiraPlugin.apiUrl}/oauth/token/accessible-resources</c> gives the Jira site (cloud id) they open.
/// The credentials are kept in the caller's settings ("jira.credentials").
/// </summary>
public class JiraAuthentication
{
	public const string CallbackPath = "/ui-api/jira/callback";
	private const string AuthUrlKey = "jiraPlugin.authUrl";
	private const string ApiUrlKey = "jiraPlugin.apiUrl";
	private const string ClientIdKey = "jiraPlugin.clientId";
	private const string ClientSecretKey = "jiraPlugin.clientSecret";

	private readonly GlobalAppSettings _globalAppSettings;
	private readonly UrlHelper _urlHelper;
	private readonly IHttpClientFactory _httpClientFactory;

	public JiraAuthentication(GlobalAppSettings globalAppSettings, UrlHelper urlHelper, IHttpClientFactory httpClientFactory)
	{
		_globalAppSettings = globalAppSettings;
		_urlHelper = urlHelper;
		_httpClientFactory = httpClientFactory;
	}

	/// <summary>Swaps the authorization code Jira sent to the callback for credentials and keeps them; false when Jira refuses it.</summary>
	public async Task<bool> GetCredentialsFromCodeAsync(string code)
	{
		using (Profiler.Task("JiraAuthentication.GetCredentialsFromCodeAsync"))
		{
			// An empty code returns false before any request is made.
			if (string.IsNullOrEmpty(code))
			{
				return false;
			}

			// OAuth 2.0 requires this redirect_uri to match the one the authorization request
			// used.
			var tokens = await RequestTokensAsync(new Dictionary<string, string>
			{
				["grant_type"] = "authorization_code",
				["code"] = code,
				["redirect_uri"] = _urlHelper.GetAbsoluteUrl(CallbackPath),
			}).ConfigureAwait(false);
			if (tokens == null)
			{
				return false;
			}

			using var client = _httpClientFactory.CreateClient();
			using var request = new HttpRequestMessage(HttpMethod.Get, GetUrl(ApiUrlKey) + "/oauth/token/accessible-resources");
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
			using var response = await client.SendAsync(request).ConfigureAwait(false);
			if (!response.IsSuccessStatusCode)
			{
				return false;
			}

			var sites = JsonConvert.DeserializeObject<AccessibleResource[]>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
			// Only the first accessible site is used; a null or empty list gives false and nothing
			// is saved.
			var cloudId = sites?.FirstOrDefault()?.Id;
			if (string.IsNullOrEmpty(cloudId))
			{
				return false;
			}

			// Saved only after a cloud id is found, so any earlier failure leaves the kept
			// credentials as they were.
			await SaveAsync(tokens, cloudId).ConfigureAwait(false);
			return true;
		}
	}

	/// <summary>Makes sure the kept access token can be used: renews it with the refresh token when it has expired.</summary>
	public async Task EnsureAuthenticatedAsync()
	{
		using (Profiler.Task("JiraAuthentication.EnsureAuthenticatedAsync"))
		{
			var credentials = _globalAppSettings.GetSnapshot().GetJiraCredentials()
			                  ?? throw new NotFoundException("Jira is not connected.");
			// A one-minute margin: a token that expires 50 seconds from now counts as expired and
			// is renewed here.
			if (credentials.ExpiresUtcTime > DateTime.UtcNow.AddMinutes(1))
			{
				return;
			}

			if (string.IsNullOrEmpty(credentials.RefreshToken))
			{
				throw new InvalidOperationException("The Jira access token has expired; connect Jira again.");
			}

			var tokens = await RequestTokensAsync(new Dictionary<string, string>
			{
				["grant_type"] = "refresh_token",
				["refresh_token"] = credentials.RefreshToken,
			}).ConfigureAwait(false) ?? throw new InvalidOperationException("Jira refused to renew the access token; connect Jira again.");

			// A refresh does not ask for sites again, so the cloud id kept before is reused.
			await SaveAsync(tokens, credentials.CloudId).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Adds the app's client id and secret to the caller's dictionary and posts it as JSON. Returns
	/// null on a non-success status or an answer with no access token; throws when the app settings
	/// are missing.
	/// </summary>
	private async Task<TokenAnswer?> RequestTokensAsync(Dictionary<string, string> grant)
	{
		var snapshot = _globalAppSettings.GetSnapshot();
		grant["client_id"] = snapshot.Get<string?>(ClientIdKey) ?? throw new InvalidOperationException($"The Jira app is not set ({ClientIdKey}).");
		grant["client_secret"] = snapshot.Get<string?>(ClientSecretKey) ?? throw new InvalidOperationException($"The Jira app is not set ({ClientSecretKey}).");

		using var client = _httpClientFactory.CreateClient();
		using var content = new StringContent(JsonConvert.SerializeObject(grant), System.Text.Encoding.UTF8, "application/json");
		using var response = await client.PostAsync(GetUrl(AuthUrlKey) + "/oauth/token", content).ConfigureAwait(false);
		if (!response.IsSuccessStatusCode)
		{
			return null;
		}

		var tokens = JsonConvert.DeserializeObject<TokenAnswer>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
		// An answer without an access token counts as a refusal, which lets SaveAsync rely on
		// AccessToken being set.
		return string.IsNullOrEmpty(tokens?.AccessToken) ? null : tokens;
	}

	private async Task SaveAsync(TokenAnswer tokens, string cloudId)
	{
		// The updater is disposed at the end of the method; only CommitAsync keeps the change.
		using var updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);
		// When the answer has no refresh token, the one already kept is carried over. ExpiresIn
		// counts seconds from now: 3600 makes the token expire an hour after saving, and a missing
		// value (0) makes it expire at once, so the next EnsureAuthenticatedAsync renews it.
		updater.SetJiraCredentials(new JiraCredentials
		{
			AccessToken = tokens.AccessToken!,
			CloudId = cloudId,
			RefreshToken = tokens.RefreshToken ?? updater.Get<JiraCredentials?>("jira.credentials")?.RefreshToken,
			ExpiresUtcTime = DateTime.UtcNow.AddSeconds(tokens.ExpiresIn),
		});
		await updater.CommitAsync().ConfigureAwait(false);
	}

	private string GetUrl(string key)
	{
		// Trailing slashes are trimmed so that appending "/oauth/token" never gives a double
		// slash.
		var url = _globalAppSettings.GetSnapshot().Get<string?>(key)?.TrimEnd('/');
		return string.IsNullOrEmpty(url) ? throw new InvalidOperationException($"No Jira address is set ({key}).") : url;
	}

	/// <summary>
	/// Maps the snake_case fields of the token answer.
	/// </summary>
	private class TokenAnswer
	{
		[JsonProperty("access_token")]
		public string? AccessToken { get; set; }

		[JsonProperty("refresh_token")]
		public string? RefreshToken { get; set; }

		[JsonProperty("expires_in")]
		public int ExpiresIn { get; set; }
	}

	/// <summary>
	/// Only the site id is read; Newtonsoft matches property names case-insensitively, so "id"
	/// fills Id.
	/// </summary>
	private class AccessibleResource
	{
		public string? Id { get; set; }
	}
}
