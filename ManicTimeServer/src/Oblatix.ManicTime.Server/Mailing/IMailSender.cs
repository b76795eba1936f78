namespace Oblatix.ManicTime.Server.Mailing;

/// <summary>Sends mail, one message a recipient.</summary>
public interface IMailSender
{
	/// <summary>
	/// Sends <paramref name="mail"/> to each of its recipients. When sending to one fails, <see cref="MailSendException"/> is thrown with the
	/// recipients it went to: at once with <paramref name="stopOnFirstError"/>, otherwise after all recipients were tried.
	/// </summary>
	Task SendAsync(Mail mail, bool stopOnFirstError, CancellationToken cancellationToken);
}
