using Autofac;
using Oblatix.ManicTime.Server.Mailing.Smtp;
using Oblatix.ManicTime.Server.Web;

namespace Oblatix.ManicTime.Server.Mailing;

/// <summary>
/// The account mails: the mailer, the view renderer and the SMTP sender (MailingModule and MailingStartupService, which also choose
/// the web mail relay, wait with the full mailer).
/// </summary>
public class MailerModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<Mailer>().InstancePerLifetimeScope();
		builder.RegisterType<RazorViewToStringRenderer>().InstancePerLifetimeScope();
		builder.RegisterType<SmtpMailSender>().As<IMailSender>().SingleInstance();
	}
}
