/*
 * At startup, picks the mail sender from settings, SMTP when the mailing URL is empty and web
 * otherwise, and adds it to the already built container as the singleton IMailSender.
 */
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Server.Mailing.Smtp;
using Oblatix.ManicTime.Server.Mailing.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Ioc.Autofac;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Mailing
{
    public class MailingStartupService : IStartupService
    {
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly IContainer _container;

        public MailingStartupService(IGlobalAppSettingsSnapshot appSettingsSnapshot,
            IContainer container)
        {
            _appSettingsSnapshot = appSettingsSnapshot;
            _container = container;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // Settings are read once here, so a later settings change does not switch the
            // registered sender.
            var type = string.IsNullOrEmpty(_appSettingsSnapshot.MailingUrl())
                ? typeof(SmtpMailSender)
                : typeof(WebMailSender);
            var builder = new ContainerBuilder();

            builder.RegisterType(type)
                .As<IMailSender>()
                .SingleInstance();

            // UpdateContainer adds this registration to the existing container; being registered
            // last, it becomes the default IMailSender over the lambda in MailingModule.
            builder.UpdateContainer(_container);

            return Task.FromResult(StartupServiceStartResult.OK);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
