using Autofac;
using Oblatix.ManicTime.Server.Mailing.Smtp;
using Oblatix.ManicTime.Server.Mailing.Web;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Mailing
{
    public class MailingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<Mailer>().InstancePerLifetimeScope();
            builder.RegisterType<MailTemplateViewModelInstanceBuilder>().InstancePerLifetimeScope();
            // A single instance is enough: its only state is GlobalAppSettings, and it takes a
            // fresh snapshot on every call.
            builder.RegisterType<MailUrlBuilder>().SingleInstance();
            builder.RegisterType<RazorViewToStringRenderer>().InstancePerLifetimeScope();
            // The web mail relay (mailing.url) sends all mail when it is set, else SMTP: chosen so for every scope, as MailingStartupService chooses it for the container.
            builder.RegisterType<SmtpMailSender>();
            builder.RegisterType<WebMailSender>();
            // Chosen at each resolution from the current snapshot, so a change to mailing.url
            // applies to senders resolved afterwards.
            builder.Register<IMailSender>(a => string.IsNullOrEmpty(a.Resolve<IGlobalAppSettingsSnapshot>().MailingUrl())
                ? a.Resolve<SmtpMailSender>()
                : a.Resolve<WebMailSender>());
        }
    }
}
