namespace ManicTime.Server.Plugins.Office365Calendar.Settings;

/// <summary>The Microsoft identity application the Office 365 Calendar plug-in signs in with ("office365Calendar.configuration").</summary>
public record Configuration(string ClientId, string? ClientSecret, string? RedirectUri);
