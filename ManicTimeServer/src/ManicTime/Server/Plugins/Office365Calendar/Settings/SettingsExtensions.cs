/*
 * Extension methods that read and write the plugin's settings under three keys that share the
 * "office365Calendar" prefix. The getters read from a settings snapshot. The setters only stage
 * changes on an updater, which the caller must commit. The client secret and the refresh token go
 * through IStringEncryptionService, with E on the way in and DOrNull on the way out. The timeline
 * key and the rest of the configuration are stored as given.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;

namespace ManicTime.Server.Plugins.Office365Calendar.Settings;

public static class SettingsExtensions
{
  private const string TimelineKeySetting = "office365Calendar.timelineKey";
  private const string ConfigurationSetting = "office365Calendar.configuration";
  private const string RefreshTokenSetting = "office365Calendar.refreshToken";

  public static string? GetOffice365CalendarTimelineKey(
    this IGlobalAppSettingsSnapshot appSettingsSnapshot)
    => appSettingsSnapshot.Get<string?>(TimelineKeySetting);

  public static void SetOffice365CalendarTimelineKey(
    this IGlobalAppSettingsUpdater updater,
    string value)
    => updater.Update(TimelineKeySetting, value);

  public static Configuration? GetOffice365CalendarConfiguration(
    this IGlobalAppSettingsSnapshot appSettingsSnapshot,
    IStringEncryptionService stringEncryptionService)
  {
    var configuration = appSettingsSnapshot.Get<Configuration?>(ConfigurationSetting);

    if (configuration == null)
      return null;

    // If nothing is stored, null is returned. A stored configuration with a null secret keeps that
    // null and does not pass it to DOrNull.
    return new Configuration(configuration.ClientId,
      configuration.ClientSecret == null
        ? null
        : stringEncryptionService.DOrNull(configuration.ClientSecret),
      configuration.RedirectUri);
  }

  /// <summary>
  /// The with expression builds a copy, so the caller's Configuration keeps the secret it passed
  /// in. Only the stored copy holds the E result, and a null secret stays null.
  /// </summary>
  public static void SetOffice365CalendarConfiguration(
    this IGlobalAppSettingsUpdater updater,
    Configuration value,
    IStringEncryptionService stringEncryptionService)
    => updater.Update(ConfigurationSetting, value with
    {
      ClientSecret =
        value.ClientSecret == null
          ? null
          : stringEncryptionService.E(value.ClientSecret)
    });

  public static string? GetOffice365CalendarRefreshToken(
    this IGlobalAppSettingsSnapshot appSettingsSnapshot,
    IStringEncryptionService stringEncryptionService)
  {
    var encryptedToken = appSettingsSnapshot.Get<string?>(RefreshTokenSetting);

    if (encryptedToken == null)
      return null;

    return stringEncryptionService.DOrNull(encryptedToken);
  }

  public static void SetOffice365CalendarRefreshToken(
    this IGlobalAppSettingsUpdater updater,
    string value,
    IStringEncryptionService stringEncryptionService)
    => updater.Update(RefreshTokenSetting, stringEncryptionService.E(value));

  /// <summary>
  /// Passes the prefix that all three keys share, not any single key name.
  /// </summary>
  public static void DeleteOffice365Calendar(
    this IGlobalAppSettingsUpdater updater)
    => updater.Delete("office365Calendar");
}
