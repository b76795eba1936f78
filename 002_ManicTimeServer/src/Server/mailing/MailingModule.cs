using Autofac;
using Oblatix.ManicTime.Server.Mailing.Smtp;
using Oblatix.ManicTime.Server.Web;

namespace Oblatix.ManicTime.Server.Mailing
{
    public class MailingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<Mailer>().InstancePerLifetimeScope();
            builder.RegisterType<MailTemplateViewModelInstanceBuilder>().InstancePerLifetimeScope();
            builder.RegisterType<MailUrlBuilder>().SingleInstance();
            builder.RegisterType<RazorViewToStringRenderer>().InstancePerLifetimeScope();
            // SMTP until MailingStartupService chooses the sender by the settings.
            builder.RegisterType<SmtpMailSender>().As<IMailSender>().SingleInstance();
        }
    }
}
