/*
 * Sends a mail through SMTP settings read afresh on each call, one message per recipient over a
 * single client. Failures are collected and thrown together with the recipients that did get the
 * mail.
 */
using System.Net;
using System.Net.Mail;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Mailing.Smtp;

/// <summary>
/// Sends mail through the SMTP server of the "email" settings: a predefined provider (email.smtpProviderId) or the custom server
/// (email.hostName, email.port, email.sslEnabled), signing in with email.username and the encrypted email.password when
/// the provider needs it (email.authEnabled for the custom server).
/// </summary>
public class SmtpMailSender : IMailSender
{
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly PredefinedSmtpProviderDic _predefinedSmtpProviderDic;

	public SmtpMailSender(GlobalAppSettings globalAppSettings, PredefinedSmtpProviderDic predefinedSmtpProviderDic)
	{
		_globalAppSettings = globalAppSettings;
		_predefinedSmtpProviderDic = predefinedSmtpProviderDic;
	}

	public async Task SendAsync(Mail mail, bool stopOnFirstError, CancellationToken cancellationToken)
	{
		using (Profiler.Task("SmtpMailSender.SendAsync"))
		{
			var settings = _globalAppSettings.GetSnapshot();
			var provider = _predefinedSmtpProviderDic.Get(settings.GetEmailSmtpProviderId());
			// Port 25 is used when the provider names none.
			using var client = new SmtpClient(provider.HostName, provider.Port ?? 25)
			{
				EnableSsl = provider.SslEnabled,
				DeliveryMethod = SmtpDeliveryMethod.Network
			};
			if (provider.AuthEnabled)
			{
				var password = settings.GetEmailPassword();
				// A stored password is decrypted before use; with none, the credential has a null
				// password.
				client.Credentials = new NetworkCredential(settings.GetEmailUsername(), password == null ? null : Crypter.Decrypt(password));
			}

			var sentTo = new List<MailAddress>();
			var errors = new List<Exception>();
			foreach (var recipient in mail.To)
			{
				// Only SmtpException and InvalidOperationException are collected; any other
				// exception, cancellation included, leaves at once without a MailSendException.
				// Example: for recipients A, B, C with B failing, the mail goes to A and C and the
				// exception carries sentTo [A, C]; with stopOnFirstError set, sending stops after
				// B and sentTo is [A].
				try
				{
					using var message = CreateMessage(mail, recipient);
					await client.SendMailAsync(message, cancellationToken).ConfigureAwait(false);
					sentTo.Add(recipient);
				}
				catch (Exception e) when (e is SmtpException or InvalidOperationException)
				{
					errors.Add(e);
					if (stopOnFirstError)
					{
						break;
					}
				}
			}

			if (errors.Count > 0)
			{
				throw new MailSendException(errors, sentTo);
			}
		}
	}

	private static MailMessage CreateMessage(Mail mail, MailAddress recipient)
	{
		var message = new MailMessage
		{
			From = mail.From,
			Subject = mail.Subject,
			Body = mail.HtmlContent,
			IsBodyHtml = true
		};
		message.To.Add(recipient);
		if (mail.ReplyTo != null)
		{
			message.ReplyToList.Add(mail.ReplyTo);
		}

		foreach (var attachment in mail.Attachments)
		{
			// Each attachment is read from its file; ContentId lets the HTML body refer to inline
			// attachments.
			var messageAttachment = new System.Net.Mail.Attachment(attachment.FileName!, attachment.ContentType);
			messageAttachment.ContentId = attachment.ContentId;
			messageAttachment.ContentDisposition!.Inline = attachment.IsInline;
			message.Attachments.Add(messageAttachment);
		}

		return message;
	}
}
