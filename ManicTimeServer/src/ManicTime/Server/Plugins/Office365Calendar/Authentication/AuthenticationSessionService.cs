using System.Collections.Concurrent;
using ManicTime.Server.Plugins.Office365Calendar.Settings;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;

namespace ManicTime.Server.Plugins.Office365Calendar.Authentication;

/// <summary>
/// OAuth 2.0 authorization code sign-in at Microsoft identity (v2.0 endpoints under the setting
/// "office365CalendarPlugin.authorityUrl", by default https://login.microsoftonline.com/common/oauth2/v2.0):
/// <see cref="StartSession"/> keeps the session under a random state and gives the <c>{authority}/authorize</c> URL to send
/// the browser to; <see cref="CompleteSessionAsync"/> takes the state and code Microsoft sends to the redirect URI and swaps
/// the code at <c>POST {authority}/token</c>, for the user who started the session only.
/// A session not completed within <see cref="SessionLifetime"/> is dropped.
/// </summary>
public class AuthenticationSessionService
{
	public const string AuthorityUrlKey = "office365CalendarPlugin.authorityUrl";
	public const string DefaultAuthorityUrl = "https://login.microsoftonline.com/common/oauth2/v2.0";
	public static readonly TimeSpan SessionLifetime = TimeSpan.FromMinutes(15);

	/// <summary>
	/// Static because the service is registered per lifetime scope and the callback comes in
	/// another request; instance state would be gone by then. Keyed by state; UserId is null when
	/// no user was signed in.
	/// </summary>
	private static readonly ConcurrentDictionary<string, (AuthenticationSession Session, DateTime ExpiresUtcTime, int? UserId)> _sessions = new();
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly IHttpClientFactory _httpClientFactory;
	private readonly RequestStore _requestStore;

	public AuthenticationSessionService(GlobalAppSettings globalAppSettings, IHttpClientFactory httpClientFactory, RequestStore requestStore)
	{
		_globalAppSettings = globalAppSettings;
		_httpClientFactory = httpClientFactory;
		_requestStore = requestStore;
	}

	/// <summary>Keeps the session and returns the Microsoft sign-in URL for it.</summary>
	public string StartSession(AuthenticationSession session)
	{
		// Expired sessions are pruned only here, when a new one starts; ToArray copies them before
		// removal.
		foreach (var expired in _sessions.Where(a => a.Value.ExpiresUtcTime < Clock.DateTimeUtcNow()).ToArray())
		{
			_sessions.TryRemove(expired.Key, out _);
		}

		// 32 hex digits without hyphens, so it needs no escaping in the query.
		var state = Guid.NewGuid().ToString("N");
		// The starting user is kept so that only the same user can complete the session.
		_sessions[state] = (session, Clock.DateTimeUtcNow().Add(SessionLifetime), _requestStore.User?.UserId);

		var query = new Dictionary<string, string>
		{
			["client_id"] = session.Configuration.ClientId,
			["response_type"] = "code",
			["redirect_uri"] = session.Configuration.RedirectUri ?? throw new InvalidOperationException("The session has no redirect URI."),
			["response_mode"] = "query",
			["scope"] = SettingsService.Scopes,
			["state"] = state,
		};
		// Each value is escaped, so the spaces between the scopes become %20.
		return GetAuthorityUrl() + "/authorize?" + string.Join("&", query.Select(a => a.Key + "=" + Uri.EscapeDataString(a.Value)));
	}

	/// <summary>
	/// Ends the session of <paramref name="state"/> and swaps <paramref name="code"/> for tokens; null when there is no such
	/// session (none given, unknown, expired or started by another user), no code, or Microsoft refuses the code.
	/// </summary>
	public async Task<(AuthenticationSession Session, AuthenticationTokens Tokens)?> CompleteSessionAsync(string? state, string? code, CancellationToken cancellationToken)
	{
		using (Profiler.Task("AuthenticationSessionService.CompleteSessionAsync"))
		{
			// The session is removed before the expiry and user checks, so a state is spent even
			// when it is then refused and can never be used twice.
			if (state == null || code == null || !_sessions.TryRemove(state, out var entry) || entry.ExpiresUtcTime < Clock.DateTimeUtcNow() || entry.UserId != _requestStore.User?.UserId)
			{
				return null;
			}

			// redirect_uri must equal the one sent to authorize; StartSession threw when it was
			// null, so the ! holds.
			var tokens = await RequestTokensAsync(entry.Session.Configuration, new Dictionary<string, string>
			{
				["grant_type"] = "authorization_code",
				["code"] = code,
				["redirect_uri"] = entry.Session.Configuration.RedirectUri!,
			}, cancellationToken).ConfigureAwait(false);
			return tokens == null ? null : (entry.Session, tokens);
		}
	}

	private async Task<AuthenticationTokens?> RequestTokensAsync(Configuration configuration, Dictionary<string, string> grant, CancellationToken cancellationToken)
	{
		grant["client_id"] = configuration.ClientId;
		// A missing secret throws rather than giving null like a refused code.
		grant["client_secret"] = configuration.ClientSecret ?? throw new InvalidOperationException("The Office 365 Calendar client secret is not set.");
		grant["scope"] = SettingsService.Scopes;

		using var client = _httpClientFactory.CreateClient();
		using var content = new FormUrlEncodedContent(grant);
		using var response = await client.PostAsync(GetAuthorityUrl() + "/token", content, cancellationToken).ConfigureAwait(false);
		// Any non-success answer, such as a refused or spent code, gives null, not an exception.
		if (!response.IsSuccessStatusCode)
		{
			return null;
		}

		var answer = JsonConvert.DeserializeObject<TokenAnswer>(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
		// expires_in is seconds from now, e.g. 3600 gives one hour from now; if it is missing the
		// value is 0 and the token counts as expired at once.
		return string.IsNullOrEmpty(answer?.AccessToken)
			? null
			: new AuthenticationTokens(answer.AccessToken, answer.RefreshToken, Clock.DateTimeUtcNow().AddSeconds(answer.ExpiresIn));
	}

	private string GetAuthorityUrl()
	{
		var url = _globalAppSettings.GetSnapshot().Get<string?>(AuthorityUrlKey);
		// An empty setting falls back to the default; a trailing slash is trimmed so "/authorize"
		// and "/token" do not get a double slash.
		return (string.IsNullOrEmpty(url) ? DefaultAuthorityUrl : url).TrimEnd('/');
	}

	private class TokenAnswer
	{
		[JsonProperty("access_token")]
		public string? AccessToken { get; set; }

		[JsonProperty("refresh_token")]
		public string? RefreshToken { get; set; }

		[JsonProperty("expires_in")]
		public int ExpiresIn { get; set; }
	}
}
