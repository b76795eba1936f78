/*
 * Turns the plug-in's connection calls from the web UI into calls on SettingsService and finishes
 * the Microsoft sign-in in GetAuthCallback. The callback action takes the state and code of a
 * sign-in, lets AuthenticationSessionService swap the code for tokens, and only then saves
 * anything. Every action needs a signed-in user, and the callback saves tokens only for the user
 * whose session it was.
 */
using ManicTime.Server.Plugins.Office365Calendar.Authentication;
using ManicTime.Server.Plugins.Office365Calendar.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Server.Plugins.Connections.Forms;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace ManicTime.Server.Plugins.Office365Calendar;

/// <summary>The Office 365 Calendar plug-in's connection actions (the paths <see cref="ConnectionUrls"/> builds), handed on to <see cref="SettingsService"/>.</summary>
[Authorize]
[Route("ui-api/plugins/" + Office365CalendarModule.PluginName)]
public class Office365CalendarController : Controller
{
	private readonly SettingsService _settingsService;
	private readonly AuthenticationSessionService _authenticationSessionService;
	private readonly RequestStore _requestStore;

	public Office365CalendarController(SettingsService settingsService, AuthenticationSessionService authenticationSessionService, RequestStore requestStore)
	{
		_settingsService = settingsService;
		_authenticationSessionService = authenticationSessionService;
		_requestStore = requestStore;
	}

	[HttpGet, Route("configuration")]
	public Task<ConnectionForm> GetConfigurationForm() => _settingsService.GetConfigurationFormAsync();

	[HttpPost, Route("testconnection")]
	public ConnectionAction TestConnection([FromBody] Configuration configuration) => _settingsService.GetOAuthUriAction(configuration, true);

	[HttpPost, Route("configure")]
	public Task<ConnectionAction> SaveConfiguration([FromBody] Configuration configuration) => _settingsService.SaveConfigurationFormAsync(configuration);

	[HttpPost, Route("editconfiguration")]
	public Task<ConnectionAction> EditConfiguration([FromBody] Configuration configuration, CancellationToken cancellationToken)
		=> _settingsService.EditConfigurationFormAsync(configuration, cancellationToken);

	[HttpPost, Route("disconnect")]
	public Task<ConnectionAction> Disconnect() => _settingsService.DisconnectUserAsync();

	[HttpPost, Route("remove")]
	public Task<ConnectionAction> Remove(CancellationToken cancellationToken) => _settingsService.RemovePluginConfigurationAndAllDataAsync(cancellationToken);

	[HttpGet, Route("connect")]
	public ConnectionAction Connect() => _settingsService.GetOAuthUriAction();

	[HttpGet, Route("callback")]
	public async Task<IActionResult> GetAuthCallback(string? state, string? code, CancellationToken cancellationToken)
	{
		// The session is removed before the code is swapped, so a state works only once, even when
		// Microsoft refuses the code; a null result covers a missing, unknown, expired or other
		// user's state.
		var completed = await _authenticationSessionService.CompleteSessionAsync(state, code, cancellationToken).ConfigureAwait(false);
		// The refresh token is what gets saved, so an answer without one goes to the error page
		// just like a failed sign-in.
		if (completed?.Tokens.RefreshToken == null)
		{
			return Redirect("~/private/administration/myPlugins/error/Office365Calendar");
		}

		// A test only proves that the configuration can sign in; its tokens are dropped and
		// nothing is saved.
		if (completed.Value.Session.IsTestConnection)
		{
			return Redirect(ConnectionUrls.ConnectionsConfiguration);
		}

		// The user here is the one that CompleteSessionAsync matched to the user who started the
		// session.
		await _settingsService.CreateTimelineAndSaveRefreshTokenAsync(_requestStore.User,
			new SystemEnvironment(SettingsService.DeviceId, SettingsService.TimelineDeviceName, null),
			completed.Value.Tokens.RefreshToken, cancellationToken).ConfigureAwait(false);
		return Redirect(completed.Value.Session.ReturnUrl ?? ConnectionUrls.ConnectionsConfiguration);
	}
}
