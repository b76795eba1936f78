/*
 * Handles the Office 365 calendar connection: it builds and saves the configuration form, starts
 * OAuth sign-in, creates a user's timeline with its refresh token, and removes users' data or the
 * whole configuration. The client configuration is written to the global settings scope. The
 * timeline key and refresh token are written through the default updater and read back per user
 * scope when admin removal runs. Whenever a user's data is removed, the timeline is deleted first
 * and the settings after it. Saving a client id or secret that differs from the stored one returns
 * a warning redirect instead of saving.
 */
#nullable enable
using ManicTime.Server.Plugins.Office365Calendar.Authentication;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Server.Plugins.Connections.Forms;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Http;

namespace ManicTime.Server.Plugins.Office365Calendar.Settings;

public class SettingsService
{
  public static readonly string DeviceId =
    "228b6a31-997a-4f10-aeeb-733ad354be8b";

  public static readonly string TimelineSourceName =
    "ManicTime/Office365Calendar";

  public static readonly string TimelineDeviceName = "Office 365 Calendar";

  /// <summary>
  /// Space-separated OAuth scopes: calendar read access, offline_access (which lets the provider
  /// issue a refresh token) and openid.
  /// </summary>
  public static readonly string Scopes =
    "https://graph.microsoft.com/Calendars.Read offline_access openid";

  public static readonly string ConfigurationHelpLink =
    "https://docs.product.example/docs/server/administration/configuration/office-365-calendar";

  private readonly GlobalAppSettings _globalAppSettings;
  private readonly ITimelineService _timelineService;
  private readonly IUserDatabase _userDatabase;
  private readonly TranslationCache _translationCache;
  private readonly ConnectionUrls _connectionUrls;
  private readonly IStringEncryptionService _stringEncryptionService;
  private readonly WebHostConfiguration _configuration;
  /// <summary>
  /// Keeps OAuth sign-in sessions; StartSession turns a configuration into the sign-in URI.
  /// </summary>
  private readonly AuthenticationSessionService _authenticationSessionService;
  private readonly IHttpContextAccessor _httpContextAccessor;

  public SettingsService(
    GlobalAppSettings globalAppSettings,
    ITimelineService timelineService,
    IUserDatabase userDatabase,
    TranslationCache translationCache,
    ConnectionUrls connectionUrls,
    IStringEncryptionService stringEncryptionService,
    WebHostConfiguration configuration,
    AuthenticationSessionService authenticationSessionService,
    IHttpContextAccessor httpContextAccessor)
  {
    _globalAppSettings = globalAppSettings;
    _timelineService = timelineService;
    _userDatabase = userDatabase;
    _translationCache = translationCache;
    _connectionUrls = connectionUrls;
    _configuration = configuration;
    _stringEncryptionService = stringEncryptionService;
    _authenticationSessionService = authenticationSessionService;
    _httpContextAccessor = httpContextAccessor;
  }

  public async Task<ConnectionForm> GetConfigurationFormAsync()
  {
    // The redirect URI list is derived from the current request, so the form can only be built
    // inside an HTTP request.
    if (_httpContextAccessor.HttpContext == null)
      throw new InvalidOperationException("HttpContext not set");

    var translation = await _translationCache
      .GetTranslationAsync()
      .ConfigureAwait(false);

    // Prefills the fields from the stored configuration. When nothing is stored, both text fields
    // start as null.
    var configuration = _globalAppSettings.GetSnapshot()
      .GetOffice365CalendarConfiguration(_stringEncryptionService);

    // The null-forgiving operators assume these translation keys exist; the redirect URI help text
    // may be null. The redirect URIs come from GetPossibleUrls for this request and host
    // configuration and are shown as labels, not as editable input. Test connection and Save are
    // both Save-type actions aimed at different API actions. Cancel only redirects to the
    // connections page.
    return new ConnectionForm(translation.Mapper.GetValueOrDefault(
        "office365Calendar.configurationTitle")!,
      ConfigurationHelpLink,
      new ConnectionField[]
      {
        new ConnectionTextField("clientId",
          translation.Mapper.GetValueOrDefault("office365Calendar.clientId")!,
          null,
          null,
          configuration?.ClientId),
        new ConnectionTextField("clientSecret",
          translation.Mapper.GetValueOrDefault(
            "office365Calendar.clientSecret")!,
          null,
          null,
          configuration?.ClientSecret),
        new ConnectionLabelsField("redirectUris",
          translation.Mapper.GetValueOrDefault(
            "office365Calendar.redirectUris")!,
          null,
          null,
          _httpContextAccessor.HttpContext.Request.GetPossibleUrls(
            _configuration,
            _connectionUrls.RedirectUriEndpoint()),
          translation.Mapper.GetValueOrDefault(
            "office365Calendar.redirectUrisHelp"))
      },
      new[]
      {
        new ConnectionAction(
          translation.Mapper.GetValueOrDefault(
            "office365Calendar.testConnection")!,
          _connectionUrls.ApiAction("testconnection"),
          ConnectionActionType.Save),
        new ConnectionAction(
          translation.Mapper.GetValueOrDefault("save")!,
          _connectionUrls.ApiAction("configure"), ConnectionActionType.Save),
        new ConnectionAction(
          translation.Mapper.GetValueOrDefault("cancel")!,
          ConnectionUrls.ConnectionsConfiguration,
          ConnectionActionType.Redirect)
      });
  }

  public async Task<ConnectionAction> SaveConfigurationFormAsync(
    Configuration configuration)
  {
    var currentConfiguration = _globalAppSettings.GetSnapshot()
      .GetOffice365CalendarConfiguration(_stringEncryptionService);

    // If no configuration is stored yet, the submitted one is saved directly.
    if (currentConfiguration != null)
    {
      // Only a changed client id or secret triggers the warning; a new redirect URI alone is saved
      // at once. For example, a stored secret "a" and a submitted "b" return the warning and save
      // nothing. string.Equals treats two null secrets as equal.
      if (string.Equals(currentConfiguration.ClientSecret,
            configuration.ClientSecret) == false
          || currentConfiguration.ClientId.Equals(configuration.ClientId) ==
          false)
      {
        var translation = await _translationCache.GetTranslationAsync()
          .ConfigureAwait(false);

        // Falls back to English text when the translation has no entry for the warning key.
        var message = translation.Mapper.GetValueOrDefault(
            "office365Calendar.saveConfigurationWarning") ??
          "Client Id and/or Client secret changed. All user data will be deleted. Are you sure?";

        // Nothing is saved on this path. The admin is sent to the edit configuration URL with the
        // message attached. EditConfigurationFormAsync is the method that deletes all users'
        // plugin data before it saves.
        return new ConnectionAction("from save to edit",
          _connectionUrls.EditConfiguration(),
          ConnectionActionType.RedirectForm,
          message);
      }
    }

    await SaveConfiguration(configuration).ConfigureAwait(false);

    return new ConnectionAction("from save", ConnectionUrls.ConnectionsConfiguration,
      ConnectionActionType.Redirect);
  }

  public async Task<ConnectionAction> DisconnectUserAsync()
  {
    // The key is read from the default snapshot with no scope. The null-forgiving operator assumes
    // a timeline was created for this connection.
    var timelineKey =
      _globalAppSettings.GetSnapshot().GetOffice365CalendarTimelineKey();

    // The timeline is deleted before the settings, so if this call throws, the stored timeline key
    // is kept.
    await _timelineService.DeleteTimelineAsync(
        timelineKey!,
        "User removed Office 365 calendar plugin",
        null)
      .ConfigureAwait(false);

    using var updater = await _globalAppSettings.GetUpdaterAsync()
      .ConfigureAwait(false);

    // Deletes everything under the plugin prefix in this scope, including the timeline key and the
    // refresh token.
    updater.DeleteOffice365Calendar();

    await updater.CommitAsync(CancellationToken.None).ConfigureAwait(false);

    return new ConnectionAction("disconnected", null, ConnectionActionType.RemoveConnection);
  }

  public async Task<ConnectionAction> EditConfigurationFormAsync(
    Configuration configuration,
    CancellationToken cancellationToken)
  {
    // Users' data is removed first, while the old configuration is still stored; then the new
    // configuration replaces it.
    await RemovePluginUsersData(cancellationToken).ConfigureAwait(false);
    await SaveConfiguration(configuration).ConfigureAwait(false);
    
    return new ConnectionAction("edit config", ConnectionUrls.ConnectionsConfiguration,
      ConnectionActionType.Redirect);
  }
  
  public async Task<ConnectionAction> RemovePluginConfigurationAndAllDataAsync(
    CancellationToken cancellationToken)
  {
    // Uses the same order as editing: per-user timelines and settings go first, then the global
    // configuration.
    await RemovePluginUsersData(cancellationToken).ConfigureAwait(false);
    await RemoveConfiguration().ConfigureAwait(false);
    
    return new ConnectionAction("remove all", null, ConnectionActionType.RemoveConnection);
  }

  public async Task CreateTimelineAndSaveRefreshTokenAsync(
    ServerUser user,
    SystemEnvironment homeEnvironment,
    string refreshToken,
    CancellationToken cancellationToken)
  {
    // Each connection gets a fresh GUID as its timeline key. The same string is stored in settings
    // and used to create the timeline.
    var timelineKey = Guid.NewGuid().ToString();

    var timelineSource = new TimelineSource(TimelineSourceName,
      null);

    // Builds an external timeline owned by the user in the given home environment. Its change log
    // schema inherits the group schema under the plugin's source name at version 1.0.0.0. The
    // current environment comes from system info and the stored environment setting.
    var createTimeline = CreateTimeline.External(timelineKey,
      null,
      homeEnvironment,
      user.UserId,
      null,
      ChangeLogSchemas.Group.CreateInherited(TimelineSourceName,
        new Version(1, 0, 0, 0)),
      null,
      SystemEnvironment.CreateCurrent(SystemInfo.Current,
        _globalAppSettings.GetSnapshot()
          .GetEnvironment()),
      timelineSource);

    using var updater = await _globalAppSettings.GetUpdaterAsync()
      .ConfigureAwait(false);

    // The settings are committed before the timeline is created. The commit uses
    // CancellationToken.None, and the caller's token applies only to the timeline creation.
    updater.SetOffice365CalendarRefreshToken(refreshToken, _stringEncryptionService);
    updater.SetOffice365CalendarTimelineKey(timelineKey);

    await updater.CommitAsync(CancellationToken.None);
    await _timelineService.CreateTimelineAsync(createTimeline, cancellationToken)
      .ConfigureAwait(false);
  }
  
  /// <summary>
  /// Starts a real sign-in with the stored configuration. The null-forgiving operator requires that
  /// a configuration has already been saved.
  /// </summary>
  public ConnectionAction GetOAuthUriAction() => GetOAuthUriAction(
    _globalAppSettings.GetSnapshot().GetOffice365CalendarConfiguration(_stringEncryptionService)!, false);

  /// <summary>A sign-in with <paramref name="configuration"/>; a test connection (<paramref name="isTestConnection"/>) saves nothing.</summary>
  public ConnectionAction GetOAuthUriAction(Configuration configuration, bool isTestConnection)
  {
    // The fallback redirect URI is built from the current request, so an HTTP context is required
    // even when the configuration already carries a redirect URI.
    if (_httpContextAccessor.HttpContext == null)
      throw new InvalidOperationException("HttpContext not set");

    // StartSession returns the sign-in URI for a new session that carries the configuration and
    // the test flag. A missing RedirectUri is replaced by the absolute URL of the plugin's
    // redirect endpoint for this request.
    var uri = _authenticationSessionService.StartSession(
      new AuthenticationSession(
        new Configuration(configuration.ClientId,
          configuration.ClientSecret,
          configuration.RedirectUri ??
          _httpContextAccessor.HttpContext.Request.GetAbsoluteUrl(
            _connectionUrls.RedirectUriEndpoint()
          )), isTestConnection, null));

    return new ConnectionAction("OAuthUri", uri, ConnectionActionType.Redirect);
  }

  private async Task RemovePluginUsersData(CancellationToken cancellationToken)
  {
    // The token is passed only to the user list load. Each user's timeline delete and settings
    // commit then run one user at a time, and the commits use CancellationToken.None.
    var users = await _userDatabase.GetAllUsersAsync(cancellationToken)
      .ConfigureAwait(false);

    foreach (var user in users)
    {
      // The timeline key is looked up in each user's own settings scope, identified by the user id
      // as a string.
      var timelineKey = _globalAppSettings.GetSnapshot(
          new SettingsScope("User", user.UserId.ToString()))
        .GetOffice365CalendarTimelineKey();

      // Users without a stored timeline key are skipped, so any other plugin settings in their
      // scope are left in place.
      if (timelineKey != null)
      {
        await _timelineService.DeleteTimelineAsync(timelineKey,
            "Admin removed Office 365 calendar plugin",
            null)
          .ConfigureAwait(false);

        // The user's scope is cleared after that user's timeline is deleted, in the same order as
        // DisconnectUserAsync.
        using var updater = await _globalAppSettings
          .GetUpdaterAsync(new SettingsScope("User", user.UserId.ToString()))
          .ConfigureAwait(false);

        updater.DeleteOffice365Calendar();

        await updater.CommitAsync(CancellationToken.None)
          .ConfigureAwait(false);
      }
    }
  }

  private async Task SaveConfiguration(Configuration configuration)
  {
    // The configuration always goes to the global scope. SetOffice365CalendarConfiguration stores
    // the secret through E, so callers pass the secret as entered.
    using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync()
      .ConfigureAwait(false);

    updater.SetOffice365CalendarConfiguration(configuration, _stringEncryptionService);

    await updater.CommitAsync(CancellationToken.None)
      .ConfigureAwait(false);
  }
  
  private async Task RemoveConfiguration()
  {
    using var globalUpdater = await
      _globalAppSettings.GetUpdaterForGlobalScopeAsync()
        .ConfigureAwait(false);

    // Clears the plugin prefix in the global scope, which holds the client configuration.
    // RemovePluginConfigurationAndAllDataAsync calls this only after removing per-user data.
    globalUpdater.DeleteOffice365Calendar();

    await globalUpdater.CommitAsync(CancellationToken.None)
      .ConfigureAwait(false);
  }
}
