/*
 * Builds the email settings model from a global settings snapshot, deriving the two enabled flags
 * from which values are stored. It never copies the stored password into the model.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings
{
	public class EmailSettings
	{
		public bool MailingEnabled { get; set; }
		public string FromMail { get; set; }
		public string FromMailAddress { get; set; }
		public int PredefinedSmtpProviderId { get; set; }
		public int? Port { get; set; }
		public string HostName { get; set; }
		public bool SslEnabled { get; set; }
		public bool AuthEnabled { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }

		public EmailSettings(IGlobalAppSettingsSnapshot settingsSnapshot)
		{
			FromMail = settingsSnapshot.GetEmailFromDisplayName();
			FromMailAddress = settingsSnapshot.GetEmailFromAddress();
			PredefinedSmtpProviderId = settingsSnapshot.GetEmailSmtpProviderId();
			Port = settingsSnapshot.GetEmailPort();
			HostName = settingsSnapshot.GetEmailHostName();
			// Mailing counts as enabled only when a host name is stored; the other values are
			// copied even when it is missing.
			MailingEnabled = HostName != null;
			SslEnabled = settingsSnapshot.GetEmailSslEnabled();
			Username = settingsSnapshot.GetEmailUsername();
			// Authentication counts as enabled only when both a username and a password are
			// stored.
			AuthEnabled = Username != null && settingsSnapshot.GetEmailPassword() != null;
			// A fixed mask string is set in place of the stored password.
			Password = "xxxxxxxxx";
		}
	}
}
