using ManicTime.Server.Plugins.Office365Calendar.Settings;

namespace ManicTime.Server.Plugins.Office365Calendar.Authentication;

/// <summary>
/// One sign-in at Microsoft identity started by <see cref="AuthenticationSessionService.StartSession"/>: the application
/// (<see cref="Configuration"/>, its redirect URI the one the code comes back to), whether it only tests the configuration,
/// and where the browser goes when it is done (null for the connections page).
/// </summary>
public record AuthenticationSession(Configuration Configuration, bool IsTestConnection, string? ReturnUrl);
