using System.Net.Mail;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Mailing;

/// <summary>
/// The mails of the user accounts: activation and password reset. This is the part of the mailer (src/ManicTimeServer/Mailing/Mailer.cs,
/// which also sends the e-mail reports and needs the report engine) that the accounts use; its members are the same. When
/// Mailer.cs is built, it replaces this file.
/// </summary>
public class Mailer
{
	private readonly MailUrlBuilder _mailUrlBuilder;
	private readonly RazorViewToStringRenderer _viewRenderer;
	private readonly IUserService _userService;
	private readonly IMailSender _mailSender;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly ILogger<Mailer> _logger;

	public Mailer(
		MailUrlBuilder mailUrlBuilder,
		RazorViewToStringRenderer viewRenderer,
		IUserService userService,
		IMailSender mailSender,
		GlobalAppSettings globalAppSettings,
		ILogger<Mailer> logger)
	{
		_mailUrlBuilder = mailUrlBuilder;
		_viewRenderer = viewRenderer;
		_userService = userService;
		_mailSender = mailSender;
		_globalAppSettings = globalAppSettings;
		_logger = logger;
	}

	public async Task SendActivationMailAsync(int userId, string recipient, string lockSecret, CancellationToken cancellationToken)
	{
		await SendPasswordSetMailAsync(userId, recipient, lockSecret, "ManicTime Server - Complete user registration", 0, cancellationToken).ConfigureAwait(false);
	}

	public async Task SendPasswordResetMailForForgottenPasswordAsync(string recipient, string passwordResetSecret, CancellationToken cancellationToken)
	{
		await SendPasswordSetMailAsync(default, recipient, passwordResetSecret, "ManicTime Server - Password reset", 1, cancellationToken).ConfigureAwait(false);
	}

	public async Task SendPasswordResetMailForLockedUserAsync(int userId, string recipient, string lockSecret, CancellationToken cancellationToken)
	{
		await SendPasswordSetMailAsync(userId, recipient, lockSecret, "ManicTime Server - Password reset", 1, cancellationToken, 0).ConfigureAwait(false);
	}

	private Mail CreateMail(string fromAddress, string fromAddressDisplayName, IEnumerable<string> recipients, string subject, string body, IEnumerable<Attachment>? attachments)
	{
		var mail = new Mail
		{
			From = new MailAddress(fromAddress, string.IsNullOrEmpty(fromAddressDisplayName) ? fromAddress : fromAddressDisplayName)
		};

		recipients.Each(r => mail.To.Add(new MailAddress(r)));

		mail.Subject = subject;
		mail.HtmlContent = body;
		attachments?.Each(a => mail.Attachments.Add(a));

		return mail;
	}

	private string GetFromMailAddressFromSettings()
	{
		var settings = _globalAppSettings.GetSnapshot();

		var emailFromAddress = settings.GetEmailSmtpProviderId() == 0
			? settings.GetEmailFromAddress()
			: settings.GetEmailUsername();

		if (!string.IsNullOrEmpty(emailFromAddress))
			return emailFromAddress;

		return "noreply@timetracker.example";
	}

	private async Task SendPasswordSetMailAsync(int? userId, string recipient, string secret, string subject, int passwordSetMailTemplateType, CancellationToken cancellationToken, int? passwordSetUrlType = default)
	{
		var activationMailViewModel = new MailSetPasswordTemplateViewModel
		{
			SetPasswordUrl = _mailUrlBuilder.GetSetPasswordUrl(secret, passwordSetUrlType ?? passwordSetMailTemplateType),
			Subject = subject,
			SetPasswordType = passwordSetMailTemplateType
		};

		var body = _viewRenderer.RenderViewToString(activationMailViewModel.TemplateName, activationMailViewModel);

		var mail = CreateMail(
			GetFromMailAddressFromSettings(),
			_globalAppSettings.GetSnapshot().GetEmailFromDisplayName(),
			new[] { recipient },
			activationMailViewModel.Subject,
			body,
			null
		);

		await SendActivationMailWithErrorHandlingAsync(userId, mail, cancellationToken).ConfigureAwait(false);
	}

	private async Task SendActivationMailWithErrorHandlingAsync(int? userId, Mail mail, CancellationToken cancellationToken)
	{
		try
		{
			await _mailSender.SendAsync(mail, true, cancellationToken).ConfigureAwait(false);
			if (userId != null)
			{
				await _userService.SetMailErrorAsync(userId.Value, null, cancellationToken).ConfigureAwait(false);
			}
		}
		catch (Exception e)
		{
			_logger.LogError(e, "Error sending activation mail");
			if (userId != null)
			{
				await _userService.SetMailErrorAsync(userId.Value, mail.Subject, cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
