namespace ManicTime.Server.Plugins.Office365Calendar.Authentication;

/// <summary>What the Microsoft identity token endpoint gives for a code or a refresh token.</summary>
public record AuthenticationTokens(string AccessToken, string? RefreshToken, DateTime ExpiresUtcTime);
