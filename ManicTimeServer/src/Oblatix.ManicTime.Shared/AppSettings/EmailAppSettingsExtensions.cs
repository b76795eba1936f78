/*
 * Reads and writes the SMTP settings under the "email" object, one key per field, plus a
 * whole-record read and a delete of the whole object. GetEmail reads the host name first and
 * returns null while it is unset, so a record is built only once a host name exists. Setters for
 * optional fields accept null, which is stored as JSON null and reads back as null, or as the
 * getter's fallback. Booleans read as false while unset.
 */
namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>The "email" settings (SMTP). Mail can be sent once a host name is set.</summary>
public static class EmailAppSettingsExtensions
{
	/// <summary>
	/// Parent of every other key here: GetEmail binds this object to EmailAppSettings, and deleting
	/// it removes all fields at once.
	/// </summary>
	private const string EmailKey = "email";
	private const string FromDisplayNameKey = "email.fromDisplayName";
	private const string FromAddressKey = "email.fromAddress";
	private const string SmtpProviderIdKey = "email.smtpProviderId";
	private const string PortKey = "email.port";
	private const string HostNameKey = "email.hostName";
	private const string SslEnabledKey = "email.sslEnabled";
	private const string AuthEnabledKey = "email.authEnabled";
	private const string UsernameKey = "email.username";
	private const string PasswordKey = "email.password";

	/// <summary>The SMTP settings, or null while no host name is set (mail is off).</summary>
	public static EmailAppSettings? GetEmail(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.GetEmailHostName() == null ? null : snapshot.Get<EmailAppSettings>(EmailKey);

	/// <summary>
	/// Removes the whole object, password included, from the updater's scope only; a host name
	/// supplied by defaults, the settings file or another read scope still shows through to
	/// GetEmail.
	/// </summary>
	public static void DeleteEmailSettings(this IGlobalAppSettingsUpdater updater) =>
		updater.Delete(EmailKey);

	public static string? GetEmailFromDisplayName(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<string?>(FromDisplayNameKey);

	public static void SetEmailFromDisplayName(this IGlobalAppSettingsUpdater updater, string? value) =>
		updater.Update(FromDisplayNameKey, value);

	public static string? GetEmailFromAddress(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<string?>(FromAddressKey);

	public static void SetEmailFromAddress(this IGlobalAppSettingsUpdater updater, string? value) =>
		updater.Update(FromAddressKey, value);

	/// <summary>The predefined SMTP provider; 0 (custom server) when none is set.</summary>
	public static int GetEmailSmtpProviderId(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<int?>(SmtpProviderIdKey) ?? 0;

	/// <summary>
	/// Storing null writes JSON null, which the getter reads as 0 just like a missing key.
	/// </summary>
	public static void SetEmailSmtpProviderId(this IGlobalAppSettingsUpdater updater, int? value) =>
		updater.Update(SmtpProviderIdKey, value);

	/// <summary>
	/// Null when unset; no default port is chosen here.
	/// </summary>
	public static int? GetEmailPort(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<int?>(PortKey);

	public static void SetEmailPort(this IGlobalAppSettingsUpdater updater, int? value) =>
		updater.Update(PortKey, value);

	/// <summary>
	/// GetEmail tests only for null, so an empty string counts as a set host name.
	/// </summary>
	public static string? GetEmailHostName(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<string?>(HostNameKey);

	/// <summary>
	/// Passing null turns mail off as far as GetEmail is concerned.
	/// </summary>
	public static void SetEmailHostName(this IGlobalAppSettingsUpdater updater, string? value) =>
		updater.Update(HostNameKey, value);

	/// <summary>
	/// False when unset.
	/// </summary>
	public static bool GetEmailSslEnabled(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<bool>(SslEnabledKey);

	public static void SetEmailSslEnabled(this IGlobalAppSettingsUpdater updater, bool value) =>
		updater.Update(SslEnabledKey, value);

	public static bool GetEmailAuthEnabled(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<bool>(AuthEnabledKey);

	public static void SetEmailAuthEnabled(this IGlobalAppSettingsUpdater updater, bool value) =>
		updater.Update(AuthEnabledKey, value);

	public static string? GetEmailUsername(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<string?>(UsernameKey);

	public static void SetEmailUsername(this IGlobalAppSettingsUpdater updater, string? value) =>
		updater.Update(UsernameKey, value);

	/// <summary>The SMTP password as stored: encrypted by the caller of <see cref="SetEmailPassword"/>.</summary>
	public static string? GetEmailPassword(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<string?>(PasswordKey);

	/// <summary>
	/// Stores the value exactly as given; nothing here encrypts it.
	/// </summary>
	public static void SetEmailPassword(this IGlobalAppSettingsUpdater updater, string? value) =>
		updater.Update(PasswordKey, value);
}
