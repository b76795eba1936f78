using Autofac;

namespace Oblatix.ManicTime.Server.Mailing
{
    public class MailingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<Mailer>().InstancePerLifetimeScope();
            builder.RegisterType<MailTemplateViewModelInstanceBuilder>().InstancePerLifetimeScope();
            builder.RegisterType<MailUrlBuilder>().SingleInstance();
        }
    }
}
