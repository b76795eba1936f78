namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>The "email" settings: the SMTP server mail is sent through. <see cref="Password"/> is kept encrypted.</summary>
public record EmailAppSettings(
	string? FromDisplayName,
	string? FromAddress,
	int? SmtpProviderId,
	int? Port,
	string HostName,
	bool SslEnabled,
	bool AuthEnabled,
	string? Username,
	string? Password);
