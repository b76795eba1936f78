using Autofac;

namespace Oblatix.ManicTime.Server.Mailing;

/// <summary>The mail links, which the user administration hands out without mailing too (MailingModule registers it with the mailer).</summary>
public class MailUrlBuilderModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<MailUrlBuilder>().SingleInstance();
	}
}
